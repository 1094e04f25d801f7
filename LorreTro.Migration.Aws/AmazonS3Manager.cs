/*
 * Wraps an S3 client in us-east-1 to create and list buckets and to upload a stream as a multipart
 * upload. UploadFile sizes the parts from the stream length, starts the upload and sends the parts
 * in order. It checks a cancel callback before each part and reports percentage progress. At the
 * end it either completes the upload with the collected part ETags or aborts it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Amazon.S3;
using Amazon.S3.Model;
using LorreTro.Migration.Diagnostic.ExceptionHandling;

namespace LorreTro.Migration.Aws
{
    /// <summary>
    /// High-level facade for AWS S3 management.
    /// </summary>
    internal sealed class AmazonS3Manager : AmazonManagerBase<AmazonS3Client>
    {
        /// <summary>
        /// Initializes an instance of the class.
        /// </summary>
        /// <param name="accessKeyId">Amazon Access Key ID.</param>
        /// <param name="secretKey">Amazon Secret Key.</param>
        public AmazonS3Manager(string accessKeyId, string secretKey)
            : base(accessKeyId, secretKey, global::Amazon.RegionEndpoint.USEast1)
        {
            // The client is fixed to us-east-1, independent of the region chosen for EC2.
            Client = new AmazonS3Client(accessKeyId, secretKey, global::Amazon.RegionEndpoint.USEast1);
        }

        /// <summary>
        /// Creates S3 bucket.
        /// </summary>
        /// <param name="bucketName">Name of bucket.</param>
        public void CreateBucket(string bucketName)
        {
            if (string.IsNullOrEmpty(bucketName))
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid AWS S3 Bucket Name", "bucketName"));
            }
            // A PutBucket call with only a name creates the bucket in the client's region,
            // us-east-1.
            Client.PutBucket(bucketName);
        }

        /// <summary>
        /// Gets list of buckets.
        /// </summary>
        /// <returns>List of buckets, empty if not found.</returns>
        public List<string> GetBuckets()
        {
            // Names are copied in ListBuckets order, and an account with no buckets gives an empty
            // list.
            var list = new List<string>();
            var buckets = Client.ListBuckets().Buckets;
            foreach (var bucket in buckets)
            {
                list.Add(bucket.BucketName);
            }
            return list;
        }

        private PutObjectRequest GetPutObjectRequest(string bucketName,
                                                     string key,
                                                     string filePath)
        {
            return new PutObjectRequest
            {
                BucketName = bucketName,
                Key = key,
                FilePath = filePath
            };
        }

        #region Upload

        /// <summary>
        /// Returns true when every part was sent and the upload completed, and false for a null
        /// stream or a cancelled upload; the stream is not disposed here.
        /// </summary>
        public bool UploadFile(string bucket,
                               string key,
                               Stream stream,
                               Action<int> iterationAction = null,
                               Func<bool> cancelFunc = null)
        {
            if (stream == null)
            {
                return false;
            }
            // Parts are at least 5 MiB, the S3 minimum for every part but the last, and grow with
            // the stream so the count stays near 10,000, the S3 maximum. For a 12 MiB stream,
            // 12582912 / 9999 is 1258, so the 5242880-byte minimum wins.
            long chunkSize = Math.Max(5 * (long)Math.Pow(2, 20), stream.Length / 9999);

            // Reading Stream.Length here and above requires a stream that supports seeking.
            int fileParts = CalculatePartsCount(stream.Length, chunkSize);

            var initRequest = CreateInitiateMultipartUploadRequest(bucket, key);
            // The UploadId ties every part and the final complete or abort call to this one
            // upload.
            var uploadId = Client.InitiateMultipartUpload(initRequest).UploadId;

            var etags = new List<PartETag>();
            bool cancel = false;
            // Part numbers start at 1, as S3 requires, and are the same numbers recorded with each
            // ETag.
            for (int i = 1; i <= fileParts; i++)
            {
                // The callback is checked only before each part, so a cancel takes effect between
                // parts and never interrupts one being sent.
                cancel = cancelFunc != null && cancelFunc();
                if (cancel)
                {
                    break;
                }
                // Every part request carries the same stream object; only the part number and size
                // differ.
                var uploadRequest = CreateUploadPartRequest(bucket, key, uploadId, i, stream);
                // Last part doesn't require a specific size
                if (i < fileParts)
                {	
                    uploadRequest.PartSize = chunkSize;
                }
                var uploadResponse = Client.UploadPart(uploadRequest);
                etags.Add(new PartETag { PartNumber = i, ETag = uploadResponse.ETag });
                if (iterationAction != null)
                {
                    // Progress is the integer percentage of parts sent, so with 3 parts the action
                    // sees 33, 66 and 100.
                    iterationAction(100 * i / fileParts);
                }
            }

            // A cancelled upload is aborted so S3 discards the parts already sent; otherwise the
            // ETags, in part order, complete the object.
            if (cancel)
            {
                CancelUpload(bucket, key, uploadId);
            }
            else
            {
                CompleteUpload(bucket, key, uploadId, etags);
            }
            return !cancel;
        }

        private InitiateMultipartUploadRequest CreateInitiateMultipartUploadRequest(string bucket,
                                                                                    string key)
        {
            return new InitiateMultipartUploadRequest
            {
                BucketName = bucket,
                Key = key
            };
        }

        private UploadPartRequest CreateUploadPartRequest(string bucket,
                                                          string key,
                                                          string id,
                                                          int number,
                                                          Stream stream)
        {
            return new UploadPartRequest
            {
                BucketName = bucket,
                Key = key,
                UploadId = id,
                PartNumber = number,
                InputStream = stream
            };
        }

        private CompleteMultipartUploadRequest CreateCompleteMultipartUploadRequest(string bucket, 
                                                                                    string key,
                                                                                    string id,
                                                                                    List<PartETag> eTags)
        {
            return new CompleteMultipartUploadRequest
            {
                BucketName = bucket,
                Key = key,
                UploadId = id,
                PartETags = eTags
            };
        }

        private void CancelUpload(string bucket, string key, string id)
        {
            Client.AbortMultipartUpload(bucket, key, id);
        }

        private void CompleteUpload(string bucket, string key, string id, List<PartETag> partETags)
        {
            var request = CreateCompleteMultipartUploadRequest(bucket, key, id, partETags);
            Client.CompleteMultipartUpload(request);
        }

        /// <summary>
        /// Returns 1 when the stream is shorter than one part (including an empty stream) or the
        /// part size is below 2; otherwise it uses ceiling division, so 12582912 / 5242880 is 2
        /// with remainder 2097152, giving 3.
        /// </summary>
        private int CalculatePartsCount(long streamSize, long partSize)
        {
            if (partSize < 2 || streamSize < partSize)
            {
                return 1;
            }

            return (int)(streamSize / partSize) + (((streamSize % partSize) > 0) ? 1 : 0);
        }
        #endregion
    }
}
