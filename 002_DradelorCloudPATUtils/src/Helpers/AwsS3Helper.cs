/*
 * Reads and writes objects in the S3 bucket named by AWSClient, using that class's access key and
 * secret key. GetStream and TryExtendedWrite both build their clients from GetS3Config.
 * GetS3Config takes the region cached in a static field on first use and, when the "s3ServiceUrl"
 * setting is present, a custom endpoint. Uploads send parts of about 10.24 MB with AES-256
 * server-side encryption, and any failure is rethrown as a WafException. The Action and Token
 * given to the constructor appear only in the progress trace lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Web;
using Amazon.S3;
using Amazon.S3.Transfer;
using CommonObjects;
using WAFdbComponents;
using Amazon;

namespace Dradelor.CloudPAT.Utils.Helpers
{
    public class AwsS3Helper
    {
        private static string _s3Region;

        internal static string GetS3Region()
        {
            // The static cache is shared by all instances. Once it holds the setting or, failing
            // that, the us-east-1 system name, the setting is not read again.
            if (string.IsNullOrEmpty(_s3Region))
            {
                _s3Region = ConfigValues.ApplicationSettings.GetSetting("s3Region", null);
                if (string.IsNullOrEmpty(_s3Region))
                {
                    _s3Region = RegionEndpoint.USEast1.SystemName;
                }
            }
            return _s3Region;
        }

        /// <summary>
        /// The client settings: the region, or the endpoint of the "s3ServiceUrl" setting with
        /// path-style addresses when that is given.
        /// </summary>
        internal static AmazonS3Config GetS3Config()
        {
            var config = new AmazonS3Config { RegionEndpoint = RegionEndpoint.GetBySystemName(GetS3Region()) };
            var serviceUrl = ConfigValues.ApplicationSettings.GetSetting("s3ServiceUrl", null);
            if (!string.IsNullOrEmpty(serviceUrl))
            {
                // ServiceURL is set after the region. Path-style addressing puts the bucket name
                // in the URL path rather than in the host name.
                config.ServiceURL = serviceUrl;
                config.ForcePathStyle = true;
            }
            return config;
        }
        public string Action { get; private set; }
        public string Token { get; private set; }

        public AwsS3Helper() { }

        public AwsS3Helper(string action, string token)
        {
            Action = action;
            Token = token;
        }

        public Stream GetStream(string key)
        {
            var awsSetting = new AWSClient();

            var transferUtility = new TransferUtility(new AmazonS3Client(awsSetting.AWSAccessKey, awsSetting.AWSSecretKey, GetS3Config()));

            var transferRequest = new TransferUtilityOpenStreamRequest()
            {
                BucketName = awsSetting.BucketName,
                Key = key
            };

            return transferUtility.OpenStream(transferRequest);
        }

        public void TryExtendedWrite(Stream stream, string key, bool traceUploadEvents = false)
        {
            try
            {
                var awsSetting = new AWSClient();

                var tuRequest = new TransferUtilityUploadRequest
                {
                    BucketName = awsSetting.BucketName,
                    Key = key,
                    InputStream = stream,
                    PartSize = 10240000,   // once chunk size is 10.24M, AWS will use multipart upload.
                    ServerSideEncryptionMethod = ServerSideEncryptionMethod.AES256  // <-- Here's where we enable encryption
                };

                // Without tracing no handler is attached; with it, each progress event writes one
                // trace line.
                if (traceUploadEvents) tuRequest.UploadProgressEvent += TuRequest_UploadProgressEvent;

                // The served AWSSDK has no timeout on the upload request, so the client carries it.
                var config = GetS3Config();
                // The arguments are hours, minutes and seconds, so requests may run for 100 hours.
                config.Timeout = new TimeSpan(100, 0, 0);
                using (var client = new AmazonS3Client(awsSetting.AWSAccessKey, awsSetting.AWSSecretKey, config))
                using (var tu = new TransferUtility(client))
                {
                    tu.Upload(tuRequest);
                }

            }
            catch (Exception ex)
            {
                // Errors from reading the settings arrive here as well as errors from the upload,
                // and the original exception is kept as the inner one.
                throw new WafException("Error occured while transferring file to Amazon " + ex.Message, ex);
            }

        }

        private void TuRequest_UploadProgressEvent(object sender, UploadProgressArgs e)
        {
            // Action and Token are null when the parameterless constructor built this helper.
            Trace.WriteLine(new TraceData(TraceCategoryEnum.DbFindTrace, "Time - " + DateTime.Now.ToString() + ".  Action=" + Action + " Token=" + Token + " Wrote some bytes."));
        }
    }
}
