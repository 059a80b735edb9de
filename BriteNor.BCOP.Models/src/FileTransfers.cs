namespace BriteNor.BCOP.Models;

/// <summary>
/// Files attached to a job result. Reading a file that is missing or locked throws.
/// </summary>
public class FileTransfers : List<JobFile>
{
    /// <summary>
    /// A new, empty collection on every read.
    /// </summary>
    public static FileTransfers Empty => new();

    public static async Task<FileTransfers> FromFilesAsync(IEnumerable<string> filePaths, CancellationToken cancellationToken)
    {
        var fileTransfers = new FileTransfers();
        foreach (var filePath in filePaths)
        {
            await fileTransfers.AddFileAsync(filePath, cancellationToken);
        }

        return fileTransfers;
    }

    public async Task AddFileAsync(string filePath, CancellationToken cancellationToken)
    {
        Add(new JobFile { Name = Path.GetFileName(filePath), Contents = await File.ReadAllBytesAsync(filePath, cancellationToken) });
    }
}
