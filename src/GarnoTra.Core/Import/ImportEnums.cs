namespace GarnoTra.Core.Import;

public enum IssueSeverity
{
    Warning = 0,
    Error = 1,
}

/// <summary>
/// What an import does with an ID the project already has; anything but Skip or Reject updates it.
/// </summary>
public enum DuplicatePolicy
{
    Skip = 0,
    Reject = 1,
    Update = 2,
}

/// <summary>
/// How an ambiguous date such as 03/04/2024 is read.
/// </summary>
public enum DateOrder
{
    DayFirst = 0,
    MonthFirst = 1,
    Unknown = 2,
}
