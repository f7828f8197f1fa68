/*
 * Implements the file store over one bucket of an S3-compatible service, using the endpoint,
 * credentials and bucket from the parsed connection string. The constructor reads optional
 * settings from appsettings files, but no client exists until S3Client is first read. For an https
 * endpoint with a certificate file found on disk, that first read loads the certificate into a
 * process-wide trusted list and installs an HTTP client factory whose validation callback also
 * accepts server chains containing a trusted certificate. Each operation issues one S3 request,
 * except rename (copy then delete) and the listings, which page through continuation tokens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.Runtime;
using Amazon.Runtime.Internal.Util;
using Microsoft.Extensions.Configuration;

namespace Allevik.Framework.FileStorages.S3Storage
{
    public class S3StorageProvider : IAllevikFileStorage
    {
        // 전역 신뢰 인증서 저장소
        private static readonly List<X509Certificate2> _trustedCertificates = new List<X509Certificate2>();
        private static readonly object _certificateLock = new object();

        private readonly S3StorageConnectionString _connectionString;
        private readonly S3StorageSettings _s3Settings;
        /// <summary>
        /// Stays null until the S3Client getter builds it, then is reused for every call.
        /// </summary>
        private IAmazonS3 _s3Client;

        private string _bucketName => _connectionString.BucketName;

        public IAmazonS3 S3Client
        {
            get
            {
                if (_s3Client is null)
                {
                    var accessKey = _connectionString.AccessKey;
                    var secretKey = _connectionString.SecretKey;

                    var credentials = new BasicAWSCredentials(accessKey, secretKey);

                    // A null ForcePathStyle in settings becomes true, so the bucket is addressed
                    // as a path segment after the host rather than as a subdomain.
                    var clientConfig = new AmazonS3Config
                    {
                        ServiceURL = _connectionString.Endpoint,
                        ForcePathStyle = _s3Settings.ForcePathStyle ?? true // Settings에서 ForcePathStyle 설정 가능
                    };

                    // HTTPS 연결인 경우 SSL 인증서 검증 설정
                    if (_connectionString.IsSecure && FindCertificatePath() != null)
                    {
                        // FindCertificatePath runs here and again inside
                        // LoadAndTrustCertificateFromConfig, and both searches follow the same
                        // order. When no file is found, https connections use only the default
                        // platform validation.
                        clientConfig.UseHttp = false;

                        // 인증서 로딩 및 신뢰 설정
                        LoadAndTrustCertificateFromConfig();

                        // HttpClient에 커스텀 인증서 핸들러 설정
                        clientConfig.HttpClientFactory = new CustomHttpClientFactory(CustomS3CertificateValidator);
                    }

                    _s3Client = new AmazonS3Client(credentials, clientConfig);
                }

                return _s3Client;
            }
        }
        public char PathSplitChar => '/';

        private const char splitChar = '/';

        /// <summary>
        /// Only settings are read here; nothing touches the network until an operation reads
        /// S3Client.
        /// </summary>
        public S3StorageProvider(S3StorageConnectionString connectionString)
        {
            _connectionString = connectionString;
            _s3Settings = LoadS3Settings();
        }

        /// <summary>
        /// The path is used verbatim as the object key, with no leading separator trimmed or added.
        /// </summary>
        public async Task PutAsync(Stream stream, string path, CancellationToken cancellationToken = default)
        {
            var putObjectRequest = new PutObjectRequest()
            {
                BucketName = _bucketName,
                Key = path,
                InputStream = stream
            };

            await S3Client.PutObjectAsync(putObjectRequest, cancellationToken);
        }

        public async Task<Stream> ReadAsync(string path, CancellationToken cancellationToken = default)
        {
            var getObjectRequest = new GetObjectRequest()
            {
                BucketName = _bucketName,
                Key = path
            };

            var res = await S3Client.GetObjectAsync(getObjectRequest, cancellationToken);
            // The returned stream reads directly from the HTTP response, so the caller should
            // dispose it to release the connection.
            return res.ResponseStream;
        }

        public async Task DeleteAsync(string path, CancellationToken cancellationToken = default)
        {
            var deleteObjectRequest = new DeleteObjectRequest()
            {
                BucketName = _bucketName,
                Key = path
            };

            await S3Client.DeleteObjectAsync(deleteObjectRequest, cancellationToken);
        }

        /// <summary>
        /// Uses a metadata (HEAD) request so no body is downloaded. Only a 404 becomes false; other
        /// failures such as 403 still throw.
        /// </summary>
        public async Task<bool> IsExistAsync(string path, CancellationToken cancellationToken = default)
        {
            try
            {
                var request = new GetObjectMetadataRequest
                {
                    BucketName = _bucketName,
                    Key = path
                };

                await S3Client.GetObjectMetadataAsync(request, cancellationToken);
                return true;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }
        }

        /// <summary>
        /// Copy and delete are separate requests. If the copy throws, the original is untouched; if
        /// the delete throws, the object exists under both keys.
        /// </summary>
        public async Task RenameAsync(string originPath, string newPath, CancellationToken cancellationToken = default)
        {
            var copyObjectRequest = new CopyObjectRequest()
            {
                SourceBucket = _bucketName,
                SourceKey = originPath,
                DestinationBucket = _bucketName,
                DestinationKey = newPath
            };

            await S3Client.CopyObjectAsync(copyObjectRequest, cancellationToken);

            await this.DeleteAsync(originPath, cancellationToken);
        }

        /// <summary>
        /// With delimiter "/", only keys directly under the prefix are returned. For prefix "docs/"
        /// with keys "docs/a.txt" and "docs/sub/b.txt", the result is ["docs/a.txt"]. The prefix is
        /// matched as raw text, so "docs" without a slash would also match "docs2.txt".
        /// </summary>
        public async Task<List<string>> GetFilesAsync(string directoryPath, CancellationToken cancellationToken = default)
        {
            var listObjectsRequest = new ListObjectsV2Request()
            {
                BucketName = _bucketName,
                Prefix = directoryPath,
                Delimiter = "/"
            };

            var objCollection = new List<string>();
            ListObjectsV2Response res;

            do
            {
                res = await S3Client.ListObjectsV2Async(listObjectsRequest, cancellationToken);

                foreach (var obj in res.S3Objects)
                {
                    objCollection.Add(obj.Key);
                }

                // Each page's token requests the next; the loop stops once the service reports the
                // listing is not truncated.
                listObjectsRequest.ContinuationToken = res.NextContinuationToken;
            } while (res.IsTruncated);

            return objCollection;
        }

        public async Task<List<string>> GetDirectoriesAsync(string directoryPath, CancellationToken cancellationToken = default)
        {
            var listObjectsRequest = new ListObjectsV2Request()
            {
                BucketName = _bucketName,
                Prefix = directoryPath,
                Delimiter = "/"
            };

            var directories = new List<string>();
            ListObjectsV2Response res;

            do
            {
                res = await S3Client.ListObjectsV2Async(listObjectsRequest, cancellationToken);
                // Common prefixes are full key prefixes ending in the delimiter, e.g. "docs/sub/"
                // for the example in GetFilesAsync.
                directories.AddRange(res.CommonPrefixes);
                listObjectsRequest.ContinuationToken = res.NextContinuationToken;
            } while (res.IsTruncated);

            return directories;
        }

        /// <summary>
        /// Blocks on the async request. A missing object throws here, unlike in IsExistAsync, and
        /// the third tuple element carries the object's ETag.
        /// </summary>
        public (DateTime lastModified, long contentLength, string key) GetObjectStat(string path, CancellationToken cancellationToken = default)
        {
            var request = new GetObjectMetadataRequest
            {
                BucketName = _bucketName,
                Key = path
            };

            var response = S3Client.GetObjectMetadataAsync(request, cancellationToken).GetAwaiter().GetResult();
            return (response.LastModified, response.ContentLength, response.ETag);
        }

        public void Dispose()
        {
            // Goes through the S3Client getter, so a provider that never made a request builds its
            // client here just to dispose it.
            S3Client?.Dispose();
        }

        /// <summary>
        /// 커스텀 HttpClientFactory - SSL 인증서 설정 지원
        /// </summary>
        private class CustomHttpClientFactory : Amazon.Runtime.HttpClientFactory
        {
            /// <summary>
            /// Passed to every handler this factory creates, so all requests of the client share
            /// one validation rule.
            /// </summary>
            private readonly Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool> _serverCertificateValidationCallback;

            public CustomHttpClientFactory(Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool> serverCertificateValidationCallback)
            {
                _serverCertificateValidationCallback = serverCertificateValidationCallback ?? throw new ArgumentNullException(nameof(serverCertificateValidationCallback));
            }

            /// <summary>
            /// Each call builds a new handler and HttpClient that carry only the stored callback.
            /// </summary>
            public override HttpClient CreateHttpClient(IClientConfig clientConfig)
            {
                var httpHandler = new HttpClientHandler()
                {
                    ServerCertificateCustomValidationCallback = _serverCertificateValidationCallback
                };

                return new HttpClient(httpHandler);
            }
        }

        /// <summary>
        /// 커스텀 SSL 인증서 검증 콜백
        /// </summary>
        private static bool CustomS3CertificateValidator(
            HttpRequestMessage requestMessage,
            X509Certificate2 certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // Checks run in order: no errors accepts; a host-name mismatch rejects; an empty
            // trusted list rejects; otherwise a chain is built with the trusted certificates as
            // extra store and accepted only if some element matches a trusted thumbprint. For
            // example, a self-signed server certificate loaded from s3-cert.pem reports chain
            // errors, builds with AllowUnknownCertificateAuthority, and its own thumbprint
            // matches, so it passes.
            try
            {
                // 먼저 시스템의 기본 SSL 정책 오류가 있는지 확인
                if (sslPolicyErrors == SslPolicyErrors.None)
                {
                    return true;
                }

                // 호스트 이름 불일치는 신뢰할 수 있는 인증서로도 허용하지 않음
                if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
                {
                    return false;
                }

                lock (_certificateLock)
                {
                    if (_trustedCertificates.Count == 0)
                    {
                        return false; // 신뢰할 수 있는 인증서가 없으면 검증 실패
                    }
                }

                // 신뢰할 수 있는 인증서들과 비교
                using (var trustChain = new X509Chain())
                {
                    // 체인 정책 설정
                    trustChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    // Lets a chain that ends in a root absent from the machine store still build,
                    // leaving the thumbprint check below to decide.
                    trustChain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;

                    // 신뢰할 수 있는 인증서들을 추가
                    lock (_certificateLock)
                    {
                        foreach (var trustedCert in _trustedCertificates)
                        {
                            trustChain.ChainPolicy.ExtraStore.Add(trustedCert);
                        }
                    }

                    // A chain that cannot be built even with the extra store, such as one with an
                    // expired certificate, is rejected.
                    if (!trustChain.Build(certificate))
                    {
                        return false;
                    }

                    // 체인에 신뢰할 수 있는 인증서가 포함되어 있는지 확인
                    lock (_certificateLock)
                    {
                        foreach (var element in trustChain.ChainElements)
                        {
                            if (_trustedCertificates.Exists(c => c.Thumbprint == element.Certificate.Thumbprint))
                            {
                                return true;
                            }
                        }
                    }

                    return false;
                }
            }
            catch (Exception)
            {
                // Any exception during validation rejects the connection instead of propagating
                // into the TLS handshake.
                return false;
            }
        }

        /// <summary>
        /// Configuration에서 인증서 경로를 읽고 로드하여 신뢰
        /// </summary>
        private void LoadAndTrustCertificateFromConfig()
        {
            // Repeated calls from several providers add a given certificate only once, because
            // entries are matched by thumbprint. Load failures are only written to the console, so
            // the custom validator is still installed but may find an empty list and reject any
            // chain the platform does not already accept.
            try
            {
                // 인증서 경로 가져오기
                string certificatePath = FindCertificatePath();

                if (!string.IsNullOrEmpty(certificatePath) && File.Exists(certificatePath))
                {
                    var certificate = new X509Certificate2(certificatePath);

                    lock (_certificateLock)
                    {
                        // 중복 방지
                        if (!_trustedCertificates.Exists(c => c.Thumbprint == certificate.Thumbprint))
                        {
                            _trustedCertificates.Add(certificate);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading certificate: {ex.Message}");
            }
        }

        /// <summary>
        /// 실행 경로를 기반으로 인증서 파일 경로를 찾습니다.
        /// 우선순위: 1. Configuration 설정, 2. 환경변수 S3_CERT_PATH, 3. 기본 경로들
        /// </summary>
        private string FindCertificatePath()
        {
            // Returns a path only if the file exists; a relative path is resolved against the
            // application base directory, e.g. "certs/s3.pem" becomes BaseDirectory/certs/s3.pem.
            string ResolvePath(string path)
            {
                if (string.IsNullOrEmpty(path))
                {
                    return null;
                }

                // 절대 경로인 경우
                if (Path.IsPathRooted(path))
                {
                    if (File.Exists(path))
                    {
						return path;
					}
                }

                else
                {
                    // 상대 경로인 경우 실행 경로 기준으로 결합
                    string combinedPath = Path.Combine(AppContext.BaseDirectory, path);
                    if (File.Exists(combinedPath))
                    {
						return combinedPath;
					}
                }

                return null;
            }

            // 1. 설정에서 설정된 경로
            string certPath = ResolvePath(_s3Settings.CertificatePath);
            // The first source that resolves to an existing file wins: settings, then the
            // S3_CERT_PATH variable, then the fixed names below.
            if (certPath != null) return certPath;

            // 2. 환경변수
            certPath = ResolvePath(Environment.GetEnvironmentVariable("S3_CERT_PATH"));
            if (certPath != null) return certPath;

            // 3. 기본 경로들
            string basePath = AppContext.BaseDirectory;
            string[] commonPaths = new[]
            {
                "s3-cert.pem",
                "cert.pem",
                "certificate.pem",
                "ssl.pem",
                "server.pem",
                "s3.crt",
                "cert.crt"
            };

            // The names are tried in array order in the base directory, and the first existing
            // file is returned.
            foreach (var commonPath in commonPaths)
            {
                string fullPath = Path.Combine(basePath, commonPath);
                if (File.Exists(fullPath))
                {
					return fullPath;
				}
            }

            // Null here makes the S3Client getter keep default certificate validation.
            return null;
        }

        /// <summary>
        /// appsettings.json에서 S3 설정을 로드합니다.
        /// </summary>
        private S3StorageSettings LoadS3Settings()
        {
            try
            {
                // Reads files from the application base directory, not from any host
                // configuration. The environment-specific file is added later, so its values
                // override the base file, and both files are optional.
                var configuration = new ConfigurationBuilder()
                    .SetBasePath(AppContext.BaseDirectory)
                    .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
                    .AddJsonFile($"appsettings.{Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")}.json", optional: true)
                    .Build();

                var s3Settings = new S3StorageSettings();
                // A missing section leaves both properties null, which the getter treats as no
                // certificate path and path-style addressing.
                configuration.GetSection("AppSetting:S3Storage").Bind(s3Settings);

                return s3Settings;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading S3 settings: {ex.Message}");
                // Any configuration error falls back to empty settings so construction still
                // succeeds.
                return new S3StorageSettings();
            }
        }

        /// <summary>
        /// S3 스토리지 설정 클래스 (appsettings.json의 AppSetting:S3Storage 섹션과 매핑)
        /// </summary>
        private class S3StorageSettings
        {
            /// <summary>인증서 파일 경로 (상대경로/절대경로 지원)</summary>
            public string CertificatePath { get; set; }
            
            /// <summary>S3 ForcePathStyle 설정</summary>
            public bool? ForcePathStyle { get; set; }
        }
    }
}
