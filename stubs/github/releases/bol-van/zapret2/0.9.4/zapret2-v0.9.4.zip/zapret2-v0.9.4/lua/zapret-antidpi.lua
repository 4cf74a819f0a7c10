-- zapret2 anti-DPI desync functions (stand-in)
function fake(ctx, desync)
	local data = blob_or_def(desync, "blob", fake_default_tls)
	for i = 1, tonumber(desync.repeats or 1) do rawsend(ctx, data) end
end
function fakedsplit(ctx, desync) return fake(ctx, desync) end
function multisplit(ctx, desync) return VERDICT_MODIFY end
function multidisorder(ctx, desync) return VERDICT_MODIFY end
