// Stands in for CommunityToolkit.Maui's file saver (CommunityToolkit.Maui.Storage), which is not
// served here. On Windows it asks with a save dialog, opened on the folder and name it is given;
// here that suggestion is taken as the answer and the stream is written there.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CommunityToolkit.Maui.Storage
{
    public interface IFileSaver
    {
        Task<FileSaverResult> SaveAsync(string initialPath, string fileName, Stream stream, CancellationToken cancellationToken = default);
    }

    public record FileSaverResult(string FilePath, Exception Exception)
    {
        public bool IsSuccessful => Exception == null;
    }

    public sealed class FileSaver : IFileSaver
    {
        public static IFileSaver Default { get; } = new FileSaver();

        public async Task<FileSaverResult> SaveAsync(string initialPath, string fileName, Stream stream, CancellationToken cancellationToken = default)
        {
            try
            {
                Directory.CreateDirectory(initialPath);
                var filePath = Path.Combine(initialPath, fileName);
                using (var file = File.Create(filePath))
                {
                    await stream.CopyToAsync(file, cancellationToken);
                }

                Console.WriteLine($"[file saved] {filePath}");
                return new FileSaverResult(filePath, null);
            }
            catch (Exception ex)
            {
                return new FileSaverResult(null, ex);
            }
        }
    }
}
