-- zapret2 base library (stand-in): helpers the desync functions share
function blob_or_def(desync, name, def)
	return desync[name] and blob(desync, desync[name]) or def
end
function is_tls_client_hello(data)
	return #data > 5 and data:byte(1) == 0x16 and data:byte(6) == 0x01
end
fake_default_tls = "\x16\x03\x01"
fake_default_http = "GET / HTTP/1.1\r\nHost: www.google.com\r\n\r\n"
function tls_mod(blob, mods) return blob end
