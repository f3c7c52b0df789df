// Stand-in for the product's web framework (WAF), a host program to be had nowhere: its S3 settings
// (appSettings AWSAccessKey, AWSSecretKey, AWSBucketName, s3Region, s3ServiceUrl) and a download
// through AWSSDK.S3.
using Amazon;
using Amazon.S3;
using Amazon.S3.Transfer;

namespace CommonObjects
{
    public class AWSClient
    {
        public AWSClient()
        {
            AWSAccessKey = WAFdbComponents.ConfigValues.ApplicationSettings.GetSetting("AWSAccessKey");
            AWSSecretKey = WAFdbComponents.ConfigValues.ApplicationSettings.GetSetting("AWSSecretKey");
            BucketName = WAFdbComponents.ConfigValues.ApplicationSettings.GetSetting("AWSBucketName");
        }

        public string AWSAccessKey { get; private set; }
        public string AWSSecretKey { get; private set; }
        public string BucketName { get; private set; }

        /// <summary>
        /// Downloads the object to localPath.
        /// </summary>
        public void CopyFileFromS3(string key, ref string localPath)
        {
            var region = RegionEndpoint.GetBySystemName(WAFdbComponents.ConfigValues.ApplicationSettings.GetSetting("s3Region", RegionEndpoint.USEast1.SystemName));
            // The s3ServiceUrl setting points the client at another endpoint, with path-style addresses.
            var serviceUrl = WAFdbComponents.ConfigValues.ApplicationSettings.GetSetting("s3ServiceUrl");
            var config = string.IsNullOrEmpty(serviceUrl) ? new AmazonS3Config { RegionEndpoint = region } : new AmazonS3Config { ServiceURL = serviceUrl, ForcePathStyle = true };
            using (var transferUtility = new TransferUtility(new AmazonS3Client(AWSAccessKey, AWSSecretKey, config)))
            {
                transferUtility.Download(localPath, BucketName, key);
            }
        }
    }
}
