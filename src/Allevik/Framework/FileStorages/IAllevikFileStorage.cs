/*
 * Defines a file store addressed by string paths, offering write, read, delete, existence check,
 * rename, listing and metadata lookup. All but the metadata lookup are cancellable async calls,
 * and the store is disposable so it can release its client.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Allevik.Framework.FileStorages
{
    public interface IAllevikFileStorage : System.IDisposable
    {
        /// <summary>
        /// The character that separates segments in the paths this store takes and returns.
        /// </summary>
        char PathSplitChar { get; }

        Task PutAsync(Stream stream, string path, CancellationToken cancellationToken = default);

        Task<Stream> ReadAsync(string path, CancellationToken cancellationToken = default);

        Task DeleteAsync(string path, CancellationToken cancellationToken = default);

        Task<bool> IsExistAsync(string path, CancellationToken cancellationToken = default);

        Task RenameAsync(string originPath, string newPath, CancellationToken cancellationToken = default);

        /// <summary>
        /// Lists file paths directly under directoryPath; GetDirectoriesAsync lists the
        /// subdirectory paths instead.
        /// </summary>
        Task<List<string>> GetFilesAsync(string directoryPath, CancellationToken cancellationToken = default);

        Task<List<string>> GetDirectoriesAsync(string directoryPath, CancellationToken cancellationToken = default);

        (System.DateTime lastModified, long contentLength, string key) GetObjectStat(string path, CancellationToken cancellationToken = default);
    }
}
