namespace GarnoTra.Import;

/// <summary>
/// A user-facing problem with a spreadsheet/CSV input file: missing, unreadable, password-protected,
/// an unsupported format such as a legacy <c>.xls</c>, or too large to read safely. The message is
/// written for directors and volunteers — say what the file is, what's wrong, and how to fix it.
/// </summary>
public sealed class ImportFileException(string message, Exception? inner = null) : Exception(message, inner);
