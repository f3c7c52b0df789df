namespace Dradelor.CloudPAT.Utils.Models
{
    /// <summary>
    /// Model for login reset token.
    /// </summary>
    public class LoginResetToken
    {
        public int Id { get; set; }
        /// <summary>
        /// This holds the full Login object rather than only its key.
        /// </summary>
        public Login Login { get; set; }
        public string Token { get; set; }
    }
}
