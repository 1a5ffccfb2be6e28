namespace GarnoTra.App.Services;

// ---------------------------------------------------------------------------
// Dialog / clipboard plumbing. The interfaces exist to keep Avalonia types
// out of the view models (which must stay unit-testable without a display).
// ---------------------------------------------------------------------------

public static class DialogServiceExtensions
{
	public static async Task<bool> ConfirmAsync(this IDialogService dialogs, string title, string message, string confirmText, bool destructive = false)
		=> await dialogs.ChooseAsync(title, message, ["Cancel", confirmText], destructive ? 1 : -1) == 1;
}

/// <summary>System clipboard, with a local fallback when none is available.</summary>
public sealed class ClipboardService : IClipboardService
{
	private string? _local;

	public async Task SetTextAsync(string text)
	{
		// The text is stored locally first, so a later read without a window still returns it.
		_local = text;
		if (OwnerWindow.Get() is { Clipboard: { } clip })
			await clip.SetTextAsync(text);
	}

	public async Task<string> GetTextAsync()
	{
		if (OwnerWindow.Get() is not { Clipboard: { } clip })
			return _local ?? "";
		// If the system clipboard throws or holds no text, the last locally set value is returned
		// instead.
		try { return await Avalonia.Input.Platform.ClipboardExtensions.TryGetTextAsync(clip) ?? _local ?? ""; }
		catch (System.Exception) { return _local ?? ""; }
	}
}

/// <summary>Resolves the window dialogs and top-level windows hang off of.</summary>
internal static class OwnerWindow
{
	/// <summary>
	/// Returns null outside a classic desktop lifetime or before the main window exists.
	/// </summary>
	public static Avalonia.Controls.Window? Get()
		=> (Avalonia.Application.Current?.ApplicationLifetime
			as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;

	/// <summary>
	/// For call sites that genuinely cannot proceed without a window, and
	/// say so plainly rather than failing inside Avalonia with a `!`.
	/// </summary>
	public static Avalonia.Controls.Window Require()
		=> Get() ?? throw new System.InvalidOperationException("The main window is not available.");
}
