/*
 * Runs a one-shot end-to-end check against object storage. Settings from appsettings.json are
 * bound into S3StorageConnectionString, printed as indented JSON, and passed to S3StorageProvider.
 * All steps use one freshly built key, in a fixed order: absence check, upload of 10 MB of random
 * bytes, existence check, read-back with a length comparison, delete, then absence check again.
 * Any failed step prints a message and returns early, so reaching the end of Main means every
 * check passed.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Allevik.Framework.FileStorages.S3Storage;
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.IO;

namespace S3TestApp
{
    class Program
    {
        static async Task Main(string[] args)
        {
            // With optional set to false, Build throws if appsettings.json is missing.
            var configuration = new ConfigurationBuilder().AddJsonFile("appsettings.json",
                optional: false,
                reloadOnChange: true).Build();

            var config = new S3StorageConnectionString();
            configuration.GetSection("S3StorageConnectionString").Bind(config);

            Console.WriteLine($"开始测试S3连接");
             
            Console.WriteLine($"当前S3配置:{Environment.NewLine}{JsonConvert.SerializeObject(config,Formatting.Indented)}");

            var Storage = new S3StorageProvider(config);

            // The date folder plus a new GUID gives each run its own key, so an object already at
            // that key fails the first check.
            var dir = $"{DateTime.Now.ToString("yyyyMMdd")}/{Guid.NewGuid().ToString()}";
            var fileName = Guid.NewGuid().ToString("N");
            var ext = ".dat";
            var fileFullName = $"{dir}/{fileName}{ext}";

            Console.WriteLine($"检查文件{fileFullName}是否存在...");
            if (await Storage.IsExistAsync(fileFullName))
            {
                Console.WriteLine($"{fileFullName} 不应该存在");
                return;
            }

            // 10 * 1024 * 1024 = 10,485,760 bytes.
            var streamBytes = new byte[10 * 1024 * 1024];

            RandomNumberGenerator.Fill(streamBytes);

            Console.WriteLine($"上传文件{fileFullName}...");

            using (var ms = new MemoryStream(streamBytes))
            {
                await Storage.PutAsync(ms, fileFullName);
            }

            Console.WriteLine($"检查刚才上传的文件{fileFullName}是否存在...");
            if (await Storage.IsExistAsync(fileFullName) == false)
            {
                Console.WriteLine($"{fileFullName} 存在检查未通过");
                return;
            }

            Console.WriteLine($"读取刚才上传的文件{fileFullName}...");
            using var downloadStream = await Storage.ReadAsync(fileFullName);

            // Only the byte count is compared, not the content.
            if (StreamToByteArray(downloadStream).Length != streamBytes.Length)
            {
                Console.WriteLine($"上传文件{streamBytes.Length.ToString()}与下载文件{downloadStream.Length.ToString()}大小检测未通过");
                return;
            }

            Console.WriteLine($"删除刚才上传的文件{fileFullName}...");
            await Storage.DeleteAsync(fileFullName);
            Console.WriteLine($"检查刚才删除的文件{fileFullName}是否存在...");
            if (await Storage.IsExistAsync(fileFullName) == true)
            {
                Console.WriteLine($"{fileFullName} 删除检查未通过");
                return;
            }
        }

        /// <summary>
        /// Copies from the stream's current position to its end and throws ArgumentNullException on
        /// null.
        /// </summary>
        public static byte[] StreamToByteArray(Stream inputStream)
        {
            if (inputStream == null)
            {
                throw new ArgumentNullException(nameof(inputStream));
            }

            using (var memoryStream = new MemoryStream())
            {
                inputStream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }
    }
}
