using System;

namespace Allevik.Framework.FileStorages.S3Storage
{
    public class S3StorageConnectionString
    {
        public string Scheme { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string BucketName { get; set; }
        public string AccessKey { get; set; }
        public string SecretKey { get; set; }

        /// <summary>
        /// True only for an https scheme, compared case-insensitively; a null Scheme gives false.
        /// </summary>
        public bool IsSecure => Scheme?.ToLower()?.Equals("https") == true;

        public string Endpoint => $"{Scheme}://{Host}:{Port}";

        public static bool TryParse(string connectionString, out S3StorageConnectionString connString)
        {
            connString = new S3StorageConnectionString();

            // protocol 결정
            string[] schemeSplit = connectionString.Split(new[] { "://" }, StringSplitOptions.None);
            // A string with no "://", or with it more than once, is rejected.
            if (schemeSplit.Length != 2)
            {
                connString = null;
                return false;
            }
            else
            {
                switch (schemeSplit[0])
                {
                    // Any scheme beginning with "http" is kept as written; any other, such as
                    // "s3", is replaced by "http".
                    case var _ when schemeSplit[0].StartsWith("http"):
                        connString.Scheme = schemeSplit[0];
                        break;
                    default:
                        connString.Scheme = "http";
                        break;
                }
            }

            string[] accessKeySplit = schemeSplit[1].Split('@');
            string afterHost = string.Empty;

            // accessKey, secretKey 결정
            if (accessKeySplit.Length == 2)
            {
                afterHost = accessKeySplit[1];

                string[] keys = accessKeySplit[0].Split(':');
                // Credentials must be exactly key:secret; "AK@host" or "AK:S:K@host" fails.
                if (keys.Length != 2)
                {
                    connString = null;
                    return false;
                }

                connString.AccessKey = keys[0];
                connString.SecretKey = keys[1];
            }
            else
            {
                afterHost = accessKeySplit[0];
            }

            string apiUrl = connString.Scheme + "://" + afterHost;

            if (Uri.TryCreate(apiUrl, UriKind.Absolute, out var result) == false)
            {
                return false;
            }

            connString.Host = result.Host;
            connString.Port = result.Port;

            string[] path = result.AbsolutePath.Trim('/').Split('/');
            // Split always returns at least one element, so the first path segment after the host
            // is always taken as the bucket.
            if (path.Length >= 1)
            {
                connString.BucketName = path[0];
            }

            return true;
        }
    }
}
