namespace GarnoTra.Core.Domain;

/// <summary>
/// Where a record stands in printing. Stored as a number: 0 is "not printed yet", the state a new
/// record starts in.
/// </summary>
public enum RecordPrintStatus
{
    Pending = 0,
    Submitted = 1,
    Printed = 2,
    ReprintRequired = 3,
}

/// <summary>
/// Outcome of a print job; Queued while it runs.
/// </summary>
public enum PrintJobStatus
{
    Queued = 0,
    Submitted = 1,
    Completed = 2,
    PartiallyFailed = 3,
    Failed = 4,
    Cancelled = 5,
}

/// <summary>
/// Landscape is the default: a CR80 card is wider than it is tall.
/// </summary>
public enum CardOrientation
{
    Landscape = 0,
    Portrait = 1,
}

public enum ProjectType
{
    EmployeeId = 0,
    StudentId = 1,
    VisitorPass = 2,
    MembershipCard = 3,
    EventBadge = 4,
}

public enum CustomFieldType
{
    Text = 0,
    Number = 1,
    Date = 2,
    /// <summary>A photo file name.</summary>
    Photo = 3,
}
