/*
 * Uploads a local file to S3 in two steps: it first posts the user id and file size to a token
 * endpoint, then uses the bucket, key and temporary session credentials from the reply to run a
 * TransferUtility upload. Upload is synchronous end to end, blocking on the HTTP reply and on the
 * transfer, and reports progress through the caller's handler. It returns true only when the
 * transfer call completes; a missing file, a non-OK reply, an empty body, missing credentials or
 * any exception all yield false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using Amazon.S3;
using Amazon.S3.Transfer;
using Amazon.Runtime;

namespace ObveRio.Helper
{
    internal class AWSHelper
    {
        private static log4net.ILog s_log = log4net.LogManager.GetLogger(typeof(AWSHelper));
        private static readonly String s_api = "https://store.example/api/dolores/v1/token";
        /// <summary>
        /// Part size for multipart transfers, 6 × 1024 × 1024 = 6,291,456 bytes, so a 20 MiB file
        /// would go up as three 6 MiB parts and one 2 MiB part.
        /// </summary>
        private static readonly long s_multiPartSize = 6 * 1024 * 1024;

        /// <summary>
        /// Upload the file to AWS S3
        /// </summary>
        /// <param name="userId">user id</param>
        /// <param name="filePath"> file to be uploaded</param>
        /// <param name="email">user email</param>
        /// <param name="traceNumber">trace list</param>
        /// <param name="progressEventHandler">return upload progress status</param>
        public static bool Upload(
                string userId,
                string filePath,
                string email,
                string traceNumber,
                System.EventHandler<UploadProgressArgs> progressEventHandler)
        {
            bool result = false;

            try
            {
                if (!File.Exists(filePath))
                {
                    s_log.Error("[AWSHelper] file not exists: " + filePath);
                    return false;
                }
               

                // Values are typed object so the long length serializes as a JSON number, giving
                // compact JSON such as {"user_id":"u1","size_in_bytes":1048576}.
                Dictionary<Object, Object> param = new Dictionary<object, object> { { "user_id", userId }, { "size_in_bytes", new FileInfo(filePath).Length } };
                StringContent stringContent = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(param, Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");

                HttpResponseMessage response = WebServiceHelper.HttpSend(false, s_api, null, null, "application/json", stringContent);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // Blocks on the read so the whole method stays synchronous.
                    string responseBody = response.Content.ReadAsStringAsync().Result;
                    if (!string.IsNullOrEmpty(responseBody))
                    {
                        s_log.Error("[AWSHelper] token response received");
                        // Parsed as dynamic so the fields below are read by their exact PascalCase
                        // names; a field absent from the reply comes back as null.
                        dynamic data = Newtonsoft.Json.Linq.JToken.Parse(responseBody);

                        string bucket = (string)data.Bucket;
                        string key = (string)data.Key;
                        string accessKeyId = (string)data.AccessKeyId;
                        string secretAccessKey = (string)data.SecretAccessKey;
                        string sessionToken = (string)data.SessionToken;
                        string region = (string)data.Region;

                        // All three credential parts must be present; if any is missing the method
                        // returns false without logging why, while bucket and key are passed on
                        // unchecked.
                        if (!string.IsNullOrEmpty(accessKeyId) && !string.IsNullOrEmpty(secretAccessKey) && !string.IsNullOrEmpty(sessionToken))
                        {
                            var credentials = new SessionAWSCredentials(accessKeyId, secretAccessKey, sessionToken);
                            var s3Client = new AmazonS3Client(credentials, Amazon.RegionEndpoint.APSoutheast1);
                            var fileTransferUtility = new TransferUtility(s3Client);
                            var fileTransferUtilityRequest = new TransferUtilityUploadRequest
                            {
                                BucketName = bucket,
                                FilePath = filePath,
                                PartSize = s_multiPartSize,
                                Key = key,
                                Metadata = {
                                    ["email"] = email,
                                    ["trace-number"] = traceNumber
                                }
                            };
                            // Subscribed before Upload so the handler receives progress callbacks
                            // while the blocking transfer runs.
                            fileTransferUtilityRequest.UploadProgressEvent += progressEventHandler;
                            fileTransferUtility.Upload(fileTransferUtilityRequest);
                            s_log.Error("[AWSHelper] " + bucket + "/" + key + " uploaded!");
                            result = true;
                        }
                    }
                }
                else
                {
                    result = false;
                }
            }
            catch (System.Exception e)
            {
                // Any failure in the token request, JSON parsing or transfer ends here and is
                // reported to the caller only as false.
                s_log.Error("[AWSHelper] Error: " + e);
                result = false;
            }

            return result;
        }
    }
}
