// Stand-in for the AWS SDK 1.x S3 client (not served by NuGet, and S3 is not reachable here).
// Only the members GarvaRen calls. Buckets are folders and objects are files under the folder
// that the program's config names in appSettings "S3Folder" (relative to the working directory).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using Amazon.S3;
using Amazon.S3.Model;

namespace Amazon
{
    public static class AWSClientFactory
    {
        /// <summary>
        /// Both keys are ignored in this stub, unlike the SDK, whose client signs its requests with
        /// them. appSettings "S3Folder", or "S3", picks a local root folder instead.
        /// </summary>
        public static AmazonS3 CreateAmazonS3Client(string accessKey, string secretKey)
        {
            return new FolderS3Client(ConfigurationManager.AppSettings["S3Folder"] ?? "S3");
        }
    }
}

namespace Amazon.S3
{
    public interface AmazonS3 : IDisposable
    {
        ListBucketsResponse ListBuckets();
        S3Response PutBucket(PutBucketRequest request);
        S3Response PutObject(PutObjectRequest request);
    }

    public class AmazonS3Exception : Exception
    {
        public AmazonS3Exception(string message, Exception inner) : base(message, inner) { }
    }

    internal class FolderS3Client : AmazonS3
    {
        private readonly string root;

        public FolderS3Client(string root)
        {
            this.root = Path.GetFullPath(root);
        }

        public ListBucketsResponse ListBuckets()
        {
            var response = new ListBucketsResponse();
            if (Directory.Exists(root))
            {
                // Every folder at any depth becomes a bucket here, named with '/' between levels,
                // unlike S3, whose bucket list is flat.
                foreach (string dir in Directory.GetDirectories(root, "*", SearchOption.AllDirectories))
                {
                    response.Buckets.Add(new S3Bucket { BucketName = dir.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/') });
                }
            }
            return response;
        }

        public S3Response PutBucket(PutBucketRequest request)
        {
            return Run(() => Directory.CreateDirectory(BucketPath(request.BucketName)));
        }

        public S3Response PutObject(PutObjectRequest request)
        {
            string bucket = BucketPath(request.BucketName);
            if (!Directory.Exists(bucket))
            {
                throw new AmazonS3Exception("The specified bucket does not exist: " + request.BucketName, null);
            }
            return Run(() => File.Copy(request.FilePath, Path.Combine(bucket, Path.GetFileName(request.FilePath)), true));
        }

        public void Dispose() { }

        private string BucketPath(string bucketName)
        {
            return Path.Combine(root, bucketName.Replace('/', Path.DirectorySeparatorChar));
        }

        private static S3Response Run(Action action)
        {
            try
            {
                action();
                return new S3Response();
            }
            catch (IOException ex)
            {
                throw new AmazonS3Exception(ex.Message, ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new AmazonS3Exception(ex.Message, ex);
            }
        }
    }
}

namespace Amazon.S3.Model
{
    public class S3Response : IDisposable
    {
        public void Dispose() { }
    }

    public class ListBucketsResponse : S3Response
    {
        public List<S3Bucket> Buckets { get; } = new List<S3Bucket>();
    }

    public class S3Bucket
    {
        public string BucketName { get; set; }
    }

    public class PutBucketRequest
    {
        public string BucketName { get; set; }
    }

    public class PutObjectRequest
    {
        public string BucketName { get; set; }
        public string FilePath { get; set; }
        /// <summary>
        /// This stub never reads Timeout, while the SDK applies it to the upload.
        /// </summary>
        public int Timeout { get; set; }

        public PutObjectRequest WithFilePath(string filePath)
        {
            FilePath = filePath;
            return this;
        }

        public PutObjectRequest WithBucketName(string bucketName)
        {
            BucketName = bucketName;
            return this;
        }
    }
}
