// Stand-in for the product's web framework (WAF), a host program to be had nowhere: its S3 settings
// (appSettings AWSAccessKey, AWSSecretKey, AWSBucketName, s3Region) and a download through AWSSDK.S3.
using Amazon;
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
            using (var transferUtility = new TransferUtility(AWSAccessKey, AWSSecretKey, region))
            {
                transferUtility.Download(localPath, BucketName, key);
            }
        }
    }
}
