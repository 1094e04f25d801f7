using System;
using System.ComponentModel;
using System.IO;
using System.Linq;

using LorreTro.Migration.Diagnostic.ExceptionHandling;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;

namespace LorreTro.Migration.Azure.BlobConnector
{
    /// <summary>
    /// Uploads fixed VHD files into a blob container as page blobs, the form Azure attaches as VM
    /// disks. A new page blob reads as zeros, so only the 512-byte pages that hold data are sent.
    /// </summary>
    public static class BlobUpload
    {
        private const int PageSize = 512;
        // The largest range one page write takes.
        private const int PageWriteSize = 4 * 1024 * 1024;
        private const long OneGbInBytes = 1024L * 1024 * 1024;

        /// <summary>
        /// The container is created when it does not exist yet: the wizard lets the user type a
        /// new container name.
        /// </summary>
        public static object ConnectToContainer(string baseUri, string accountName, string containerName, string accountKey)
        {
            var client = new CloudBlobClient(new Uri(baseUri), new StorageCredentials(accountName, accountKey));
            CloudBlobContainer container = client.GetContainerReference(containerName);
            container.CreateIfNotExists();
            return container;
        }

        /// <summary>
        /// The blob is named after the controller and the file, and is replaced if it exists. On
        /// cancel the partly written blob is deleted and OperationCanceledException raised.
        /// </summary>
        public static VirtualDiskBlob UploadDiskToContainer(string controllerName, string diskPath, CloudBlobContainer container, BackgroundWorker worker)
        {
            string fileName = diskPath.Substring(diskPath.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            string blobName = new string((controllerName + "-" + fileName).Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '_' ? c : '-').ToArray());

            using (FileStream stream = File.OpenRead(diskPath))
            {
                long length = stream.Length;
                if (length % PageSize != 0)
                {
                    ExceptionPolicy.RaiseException(new InvalidDataException(string.Format("'{0}' is not a fixed VHD: its size is not a multiple of {1} bytes.", diskPath, PageSize)));
                }

                CloudPageBlob blob = container.GetPageBlobReference(blobName);
                blob.Create(length);

                byte[] buffer = new byte[PageWriteSize];
                long offset = 0;
                int reported = -1;
                while (offset < length)
                {
                    if (worker != null && worker.CancellationPending)
                    {
                        blob.DeleteIfExists();
                        ExceptionPolicy.RaiseException(new OperationCanceledException(string.Format("Upload of '{0}' was canceled.", fileName)));
                    }

                    int count = 0;
                    int wanted = (int)Math.Min(PageWriteSize, length - offset);
                    while (count < wanted)
                    {
                        int read = stream.Read(buffer, count, wanted - count);
                        if (read == 0)
                        {
                            ExceptionPolicy.RaiseException(new EndOfStreamException(diskPath));
                        }
                        count += read;
                    }

                    // Each run of non-zero pages in the chunk is one page write.
                    int start = 0;
                    while (start < count)
                    {
                        while (start < count && IsZeroPage(buffer, start))
                        {
                            start += PageSize;
                        }
                        int end = start;
                        while (end < count && !IsZeroPage(buffer, end))
                        {
                            end += PageSize;
                        }
                        if (end > start)
                        {
                            using (var pages = new MemoryStream(buffer, start, end - start, false))
                            {
                                blob.WritePages(pages, offset + start);
                            }
                        }
                        start = end;
                    }
                    offset += count;

                    int percent = (int)(100 * offset / length);
                    if (worker != null && percent != reported)
                    {
                        reported = percent;
                        worker.ReportProgress(percent, string.Format("Uploading {0}...", fileName));
                    }
                }

                Tracer.TraceInformation("BlobUpload: '{0}' uploaded to '{1}'.", diskPath, blob.Uri);
                return new VirtualDiskBlob
                {
                    DiskName = Path.GetFileNameWithoutExtension(blobName),
                    BlobName = blobName,
                    SizeInGB = (length + OneGbInBytes - 1) / OneGbInBytes
                };
            }
        }

        private static bool IsZeroPage(byte[] buffer, int start)
        {
            for (int i = start; i < start + PageSize; i++)
            {
                if (buffer[i] != 0)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
