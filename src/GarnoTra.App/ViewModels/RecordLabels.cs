/*
 * Turns each record print status into the text shown to the operator; the records grid row gets
 * its status column from here.
 */
using GarnoTra.Core.Domain;

namespace GarnoTra.App.ViewModels;

/// <summary>Display labels for the record print statuses.</summary>
public static class RecordLabels
{
    /// <summary>
    /// Any status outside the four named cases falls back to ToString(), which gives the enum
    /// member's name, or its number if undefined.
    /// </summary>
    public static string Status(RecordPrintStatus s) => s switch
    {
        RecordPrintStatus.Pending            => "Pending",
        RecordPrintStatus.Submitted          => "Sent to printer",
        RecordPrintStatus.Printed            => "Printed",
        RecordPrintStatus.ReprintRequired   => "Reprint required",
        _                                    => s.ToString(),
    };
}
