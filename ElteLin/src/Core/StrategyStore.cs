/*
 * Declares add outcomes (Added, Updated, Full) and hosts-file states.
 */
namespace ElteLin.Core;

public enum AddResult { Added, Updated, Full }

/// <summary>Состояние hosts-файла.</summary>
public enum HostsState { UpToDate, Missing, Partial, Unreadable }
