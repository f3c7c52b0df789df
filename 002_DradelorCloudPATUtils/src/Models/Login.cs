/*
 * Holds one login record as plain settable properties with no logic: the current authentication
 * value and salt, two earlier pairs of each, the last password change time, and a secret question
 * with its answer and salt.
 */
using System;

namespace Dradelor.CloudPAT.Utils.Models
{
    /// <summary>
    /// Login model.
    /// </summary>
    public class Login
    {
        public int Id { get; set; }
        public string Email { get; set; }
        public string Authentication { get; set; }
        public string LastAuthentication { get; set; }
        public string LastAuthentication2 { get; set; }
        public string Salt { get; set; }
        public string LastSalt { get; set; }
        public string LastSalt2 { get; set; }
        public DateTime LastPassChange { get; set; }
        public string SecretQ { get; set; }
        public string SecretA { get; set; }
        public string SecretASalt { get; set; }
    }
}
