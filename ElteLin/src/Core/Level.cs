/*
 * Four grades declared in order: Ok, Note, Warn, Bad.
 */
namespace ElteLin.Core;

public enum Level { Ok, Note, Warn, Bad }
