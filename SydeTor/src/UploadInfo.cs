/*
 * Mirrors the upload credential fields (region, bucket, key, temporary AWS keys, expiration,
 * file_id) returned by GetUploadCredentialsAsync, adding a userToken so both travel together.
 */
using System;

namespace SydeTor
{
    public class UploadInfo
    {
        public string region { get; set; }
        public string bucket { get; set; }
        public string key { get; set; }
        public string accessKeyId { get; set; }
        public string secretAccessKey { get; set; }
        public string sessionToken { get; set; }
        public DateTime expiration { get; set; }
        public long file_id { get; set; }
        public string userToken { get; set; }
    }
}
