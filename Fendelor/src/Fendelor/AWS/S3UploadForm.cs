using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using System.IO;

namespace Fendelor.AWS {
    public class UploadResponse {
        public long TotalBytes;
    }

    /// <summary>
    /// Uploads one file to bucket/key with the temporary credentials the server handed out.
    /// </summary>
    public class S3UploadForm {
        private string filePath, key, bucket;
        private AmazonS3Client client;

        public S3UploadForm(string filePath, string key, string region, string bucket, string accessKey, string secretKey, string sessionToken) {
            this.filePath = filePath;
            this.key = key;
            this.bucket = bucket;
            // Path style, because a bucket name may hold a dot.
            AmazonS3Config config = new AmazonS3Config { RegionEndpoint = RegionEndpoint.GetBySystemName(region), ForcePathStyle = true };
            client = new AmazonS3Client(new SessionAWSCredentials(accessKey, secretKey, sessionToken), config);
        }

        public UploadResponse upload() {
            using (client) {
                client.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = key, FilePath = filePath }).Wait();
            }
            return new UploadResponse { TotalBytes = new FileInfo(filePath).Length };
        }
    }
}
