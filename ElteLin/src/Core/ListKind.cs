/*
 * Distinguishes two list kinds: domain lists and IP lists.
 */
namespace ElteLin.Core;

public enum ListKind { Domains, Ips }
