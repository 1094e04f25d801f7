using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using LorreTro.Migration.Diagnostic.ExceptionHandling;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;

namespace LorreTro.Migration.Azure.BlobConnector
{
    /// <summary>
    /// Uploads disks into a blob container as fixed VHD page blobs, the form Azure attaches as VM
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
        public static CloudBlobContainer ConnectToContainer(string baseUri, string accountName, string containerName, string accountKey)
        {
            var client = new CloudBlobClient(new Uri(baseUri), new StorageCredentials(accountName, accountKey));
            CloudBlobContainer container = client.GetContainerReference(containerName);
            container.CreateIfNotExists();
            return container;
        }

        /// <summary>
        /// The blob is named after the controller and the file, with ".vhd", and is replaced if it
        /// exists. Azure attaches fixed VHDs only, so any other disk (a dynamic VHD or a VHDX, as
        /// Hyper-V guests have) goes up as a fixed VHD copy made with qemu-img in the temporary
        /// folder. On cancel the partly written blob is deleted and OperationCanceledException raised.
        /// </summary>
        public static VirtualDiskBlob UploadDiskToContainer(string controllerName, string diskPath, CloudBlobContainer container, BackgroundWorker worker)
        {
            string fileName = diskPath.Substring(diskPath.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            string blobName = new string((controllerName + "-" + Path.GetFileNameWithoutExtension(fileName) + ".vhd").Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '_' ? c : '-').ToArray());

            string fixedPath = IsFixedVhd(diskPath) ? diskPath : ConvertToFixedVhd(diskPath, fileName, worker);
            try
            {
                return UploadFixedVhd(fixedPath, fileName, blobName, container, worker);
            }
            finally
            {
                if (fixedPath != diskPath)
                {
                    File.Delete(fixedPath);
                }
            }
        }

        private static VirtualDiskBlob UploadFixedVhd(string diskPath, string fileName, string blobName, CloudBlobContainer container, BackgroundWorker worker)
        {
            using (FileStream stream = File.OpenRead(diskPath))
            {
                long length = stream.Length;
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

        /// <summary>
        /// A fixed VHD ends in its 512-byte footer: cookie "conectix", disk type 2 (big-endian) at 60.
        /// </summary>
        private static bool IsFixedVhd(string path)
        {
            byte[] footer = new byte[PageSize];
            using (FileStream stream = File.OpenRead(path))
            {
                if (stream.Length < PageSize || stream.Length % PageSize != 0)
                {
                    return false;
                }
                stream.Position = stream.Length - PageSize;
                stream.Read(footer, 0, PageSize);
            }
            return Encoding.ASCII.GetString(footer, 0, 8) == "conectix" && footer[60] == 0 && footer[61] == 0 && footer[62] == 0 && footer[63] == 2;
        }

        private static string ConvertToFixedVhd(string path, string fileName, BackgroundWorker worker)
        {
            if (worker != null)
            {
                worker.ReportProgress(0, string.Format("Converting {0} to a fixed VHD...", fileName));
            }
            string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".vhd");
            var start = new ProcessStartInfo("qemu-img", string.Format("convert -O vpc -o subformat=fixed,force_size=on \"{0}\" \"{1}\"", path, target))
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start))
            {
                Task<string> error = process.StandardError.ReadToEndAsync();
                while (!process.WaitForExit(200))
                {
                    if (worker != null && worker.CancellationPending)
                    {
                        process.Kill();
                        process.WaitForExit();
                        File.Delete(target);
                        ExceptionPolicy.RaiseException(new OperationCanceledException(string.Format("Conversion of '{0}' was canceled.", fileName)));
                    }
                }
                if (process.ExitCode != 0)
                {
                    File.Delete(target);
                    ExceptionPolicy.RaiseException(new InvalidDataException(string.Format("'{0}' could not be made a fixed VHD: {1}", path, error.Result.Trim())));
                }
            }
            return target;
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
