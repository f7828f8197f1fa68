using Allevik.Framework.FileStorages.S3Storage;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Authentication;
using System.Threading.Tasks;
using Xunit;

namespace Allevik.Tests
{
    // Needs the servers that tests/run.sh starts.
    public class StorageTests
    {
        private static S3StorageProvider Provider(string connectionString)
        {
            Assert.True(S3StorageConnectionString.TryParse(connectionString, out var config));
            return new S3StorageProvider(config);
        }

        private static S3StorageProvider Http() => Provider("http://testing:testing@127.0.0.1:9000/allevik");

        private static string NewKey() => $"tests/{Guid.NewGuid():N}/";

        private static async Task<byte[]> ReadAllAsync(S3StorageProvider storage, string path)
        {
            using (var memoryStream = new MemoryStream())
            {
                (await storage.ReadAsync(path)).CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }

        [Fact]
        public void ProgramRunsEveryCheck()
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                Assembly.Load("S3TestApp").EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetOut(console);
            }

            var lines = output.ToString().TrimEnd().Split(Environment.NewLine);
            Assert.StartsWith("检查刚才删除的文件", lines[^1]);
        }

        [Fact]
        public async Task StoresReadsAndDeletes()
        {
            using var storage = Http();
            var key = NewKey() + "file.dat";
            var bytes = new byte[] { 1, 2, 3, 4, 5 };

            await storage.PutAsync(new MemoryStream(bytes), key);
            Assert.True(await storage.IsExistAsync(key));
            Assert.Equal(bytes, await ReadAllAsync(storage, key));

            await storage.DeleteAsync(key);
            Assert.False(await storage.IsExistAsync(key));
        }

        [Fact]
        public async Task RenameMovesTheObject()
        {
            using var storage = Http();
            var dir = NewKey();
            var bytes = new byte[] { 7, 8, 9 };
            await storage.PutAsync(new MemoryStream(bytes), dir + "old.dat");

            await storage.RenameAsync(dir + "old.dat", dir + "new.dat");

            Assert.Equal(bytes, await ReadAllAsync(storage, dir + "new.dat"));
            Assert.False(await storage.IsExistAsync(dir + "old.dat"));
        }

        [Fact]
        public async Task ListsFilesAndFoldersDirectlyUnderAFolder()
        {
            using var storage = Http();
            var dir = NewKey() + "dir/";
            foreach (var name in new[] { "a", "b", "sub/c" })
            {
                await storage.PutAsync(new MemoryStream(new byte[] { 1 }), dir + name);
            }

            Assert.Equal(new[] { dir + "a", dir + "b" }, await storage.GetFilesAsync(dir));
            Assert.Equal(new[] { dir + "sub/" }, await storage.GetDirectoriesAsync(dir));

            // One listing page holds 1000 entries; files and folders alternate past its end.
            var paged = NewKey();
            await Parallel.ForEachAsync(Enumerable.Range(0, 501), async (i, _) =>
            {
                await storage.PutAsync(new MemoryStream(new byte[] { 1 }), $"{paged}{i:D4}");
                await storage.PutAsync(new MemoryStream(new byte[] { 1 }), $"{paged}{i:D4}d/x");
            });
            Assert.Equal(501, (await storage.GetFilesAsync(paged)).Count);
            Assert.Equal(501, (await storage.GetDirectoriesAsync(paged)).Count);
        }

        [Fact]
        public async Task StatGivesLengthTimeAndETag()
        {
            using var storage = Http();
            var key = NewKey() + "stat.dat";
            await storage.PutAsync(new MemoryStream(new byte[42]), key);

            var (lastModified, contentLength, eTag) = storage.GetObjectStat(key);

            Assert.Equal(42, contentLength);
            Assert.InRange(lastModified.ToUniversalTime(), DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(1));
            Assert.False(string.IsNullOrEmpty(eTag));
        }

        [Fact]
        public void TryParseReadsEveryPartAndRefusesBrokenStrings()
        {
            Assert.True(S3StorageConnectionString.TryParse("https://key:secret@host:9443/bucket", out var full));
            Assert.Equal(("https", "key", "secret", "host", 9443, "bucket"),
                (full.Scheme, full.AccessKey, full.SecretKey, full.Host, full.Port, full.BucketName));
            Assert.True(full.IsSecure);
            Assert.Equal("https://host:9443", full.Endpoint);

            Assert.False(S3StorageConnectionString.TryParse("host:9000/bucket", out var noScheme));
            Assert.Null(noScheme);
            Assert.False(S3StorageConnectionString.TryParse("http://key@host:9000/bucket", out var noSecret));
            Assert.Null(noSecret);

            Assert.True(S3StorageConnectionString.TryParse("http://host:9000/bucket", out var noKeys));
            Assert.Equal(("host", 9000, "bucket"), (noKeys.Host, noKeys.Port, noKeys.BucketName));
            Assert.Null(noKeys.AccessKey);
            Assert.Null(noKeys.SecretKey);
        }

        [Fact]
        public async Task HttpsTrustsOnlyTheConfiguredCertificate()
        {
            // The provider's trusted certificates live for the whole process, so the refused case
            // comes first.
            var settings = Path.Combine(AppContext.BaseDirectory, "appsettings.CertTest.json");
            Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", "CertTest");
            Environment.SetEnvironmentVariable("S3_CERT_PATH", null);
            void UseCertificate(string path) => File.WriteAllText(settings,
                $"{{\"AppSetting\":{{\"S3Storage\":{{\"CertificatePath\":\"{path.Replace("\\", "\\\\")}\"}}}}}}");
            const string https = "https://testing:testing@127.0.0.1:9443/allevik";
            var key = NewKey() + "secure.dat";
            async Task AssertRefused(S3StorageProvider storage)
            {
                var error = await Assert.ThrowsAnyAsync<Exception>(() => storage.IsExistAsync(key));
                while (error != null && !(error is AuthenticationException))
                {
                    error = error.InnerException;
                }
                Assert.NotNull(error);
            }
            try
            {
                UseCertificate("missing.pem");
                using (var refused = Provider(https))
                {
                    await AssertRefused(refused);
                }

                UseCertificate(Environment.GetEnvironmentVariable("S3_TEST_CERT"));
                using (var trusted = Provider(https))
                {
                    await trusted.PutAsync(new MemoryStream(new byte[] { 1 }), key);
                    Assert.True(await trusted.IsExistAsync(key));
                }

                UseCertificate("");
                Environment.SetEnvironmentVariable("S3_CERT_PATH", Environment.GetEnvironmentVariable("S3_TEST_CERT"));
                using (var fromEnvironment = Provider(https))
                {
                    Assert.True(await fromEnvironment.IsExistAsync(key));
                }

                // The certificate names 127.0.0.1 alone.
                using (var otherName = Provider(https.Replace("127.0.0.1", "localhost")))
                {
                    await AssertRefused(otherName);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", null);
                Environment.SetEnvironmentVariable("S3_CERT_PATH", null);
                File.Delete(settings);
            }
        }
    }
}
