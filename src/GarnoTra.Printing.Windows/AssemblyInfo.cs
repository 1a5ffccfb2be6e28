using System.Runtime.Versioning;

// Everything here drives the Windows spooler through System.Drawing.Printing, which exists on
// Windows only; other systems use UnavailableCardPrinter (Core) or the stand-in in stubs/.
[assembly: SupportedOSPlatform("windows")]
