using BriteNor.Shared.Config;
using BriteNor.Shared.Utils.Scanner;

namespace BriteNor.BCOP.Services.Scanners;

public interface IScannerExtensionLoader
{
    /// <summary>
    /// Each extension comes with its index.
    /// </summary>
    IndexedScannerExtension[] GetScannerExtensions();
}
