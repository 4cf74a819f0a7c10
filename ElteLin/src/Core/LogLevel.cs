/*
 * Five log levels: Info, Ok, Warn, Error, and Raw.
 */
namespace ElteLin.Core;

public enum LogLevel { Info, Ok, Warn, Error, Raw }
