// Stand-in for the ShareFile client library's transfers (see ShareFileClient.cs): files are copied
// in chunks into and out of the account's folder, with progress after each chunk.
using ShareFile.Api.Client.Models;

namespace ShareFile.Api.Client.Transfers
{
    public class TransferProgress
    {
        public long BytesTransferred { get; set; }
        public long TotalBytes { get; set; }
    }

    public class TransferEventArgs : EventArgs
    {
        public TransferProgress Progress { get; set; } = new();
    }

    public class FileUploaderConfig
    {
        public int ReadTimeout { get; set; } = 60000;
        public int WriteTimeout { get; set; } = 60000;
        public int HttpTimeout { get; set; } = 60000;
    }

    public abstract class FileTransfer
    {
        public event EventHandler<TransferEventArgs>? OnTransferProgress;

        protected async Task CopyAsync(Stream source, Stream target, long totalBytes)
        {
            var buffer = new byte[64 * 1024];
            long transferred = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                transferred += read;
                OnTransferProgress?.Invoke(this, new TransferEventArgs
                {
                    Progress = new TransferProgress { BytesTransferred = transferred, TotalBytes = totalBytes }
                });
            }
        }
    }

    public class AsyncFileUploader : FileTransfer
    {
        private readonly UploadSpecificationRequest _request;
        private readonly Stream _stream;

        public AsyncFileUploader(UploadSpecificationRequest request, Stream stream)
        {
            _request = request;
            _stream = stream;
        }

        /// <summary>
        /// UploadAsync never reads Config in this stub, so its timeouts bound nothing; in the
        /// ShareFile client they set the uploader's HTTP timeouts.
        /// </summary>
        public FileUploaderConfig Config { get; } = new();

        /// <summary>Writes the stream into the Parent folder as FileName; a missing folder throws.</summary>
        public async Task<List<Item>> UploadAsync()
        {
            var folder = Item.FromPath(_request.Parent.LocalPath).url.LocalPath;
            var path = Path.Combine(folder, _request.FileName);
            await using (var target = new FileStream(path, FileMode.Create))
            {
                await CopyAsync(_stream, target, _request.FileSize);
            }

            return [Item.FromPath(path)];
        }
    }
}

namespace ShareFile.Api.Client.Transfers.Downloaders
{
    public class AsyncFileDownloader : FileTransfer
    {
        private readonly Item _item;

        public AsyncFileDownloader(Item item)
        {
            _item = item;
        }

        public async Task DownloadToAsync(Stream stream)
        {
            await using var source = File.OpenRead(_item.url.LocalPath);
            await CopyAsync(source, stream, source.Length);
        }
    }
}
