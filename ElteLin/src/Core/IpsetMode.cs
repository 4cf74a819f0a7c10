/*
 * Enumerates three ipset modes: None, Loaded and Any.
 */
namespace ElteLin.Core;

public enum IpsetMode { None, Loaded, Any }
