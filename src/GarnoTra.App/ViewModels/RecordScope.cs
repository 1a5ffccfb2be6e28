namespace GarnoTra.App.ViewModels;

/// <summary>Which records a navigation means — shared by Records, Designer, Printing and Export.</summary>
public enum RecordScope
{
    /// <summary>
    /// One value is shared by four pages, so a new member affects all of them.
    /// </summary>
    All,
    Pending,
    Selected,
}
