/*
 * Holds the settings for sending mail over SMTP: addresses, host, credentials, port, SSL, timeout,
 * enabled flag and a synchronizer URL. Only the ciphered password is stored. The unmapped Password
 * property encrypts on set and decrypts on get through a new CryptoService, with the same Guid
 * argument for every instance. UpdateWithOtherConfiguration copies an edited configuration onto an
 * existing one.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Net.Mail;
using System.Runtime.Serialization;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Domain.Entity
{
    public class SmtpConfiguration
    {
        private const string REQUIRED_ERROR_MESSAGE = "This field is required";
        /// <summary>
        /// 465 is the port commonly used for SMTP over implicit TLS. No code in this class applies
        /// these defaults.
        /// </summary>
        public const int DEFAULT_PORT = 465;
        public const int DEFAULT_TIMEOUT_IN_SECONDS = 30;
        public int Id { get; set; }

        [Required(ErrorMessage = REQUIRED_ERROR_MESSAGE, AllowEmptyStrings = false)]
        [MaxLength(500)]
        public string Name { get; set; }

        [Required(ErrorMessage = REQUIRED_ERROR_MESSAGE, AllowEmptyStrings = false)]
        [MaxLength(250)]
        public string FromEmailAddress { get; set; }

        [Required(ErrorMessage = REQUIRED_ERROR_MESSAGE, AllowEmptyStrings = false)]
        [MaxLength(250)]
        public string ToEmailAddress { get; set; }

        [Required(ErrorMessage = REQUIRED_ERROR_MESSAGE, AllowEmptyStrings = false)]
        [MaxLength(250)]
        public string HostName { get; set; }

        [Required(ErrorMessage = REQUIRED_ERROR_MESSAGE, AllowEmptyStrings = false)]
        [MaxLength(250)]
        public string UserName { get; set; }

        /// <summary>
        /// Excluded from serialization, so the ciphertext is not sent out with the other settings.
        /// </summary>
        [IgnoreDataMember]
        [MaxLength(800)]
        public string CipheredPassword { get; set; }

        /// <summary>
        /// Not stored. Each read decrypts CipheredPassword and each write re-encrypts, so the
        /// stored value changes only through the setter.
        /// </summary>
        [NotMapped]
        [Required(ErrorMessage = REQUIRED_ERROR_MESSAGE, AllowEmptyStrings = false)]
        public string Password
        {
            get { return DecryptPassword(CipheredPassword); }
            set { CipheredPassword = CryptPassword(value); }
        } 

        [MaxLength(250)]
        public string EmailSubjectPrefix { get; set; }

        public int Port { get; set; }

        public bool UseSSL { get; set; }

        public int TimeoutInSeconds { get; set; }

        [NotMapped]
        public int TimeoutInMilliseconds => TimeoutInSeconds * 1000;

        public bool IsEnabled { get; set; }

        [MaxLength(2000)]
        public string SynchronizerUrl { get; set; }

        /// <summary>
        /// Copies every setting except Id. The password passes through the Password property, so it
        /// is decrypted from the source and encrypted again into this instance's CipheredPassword.
        /// </summary>
        public void UpdateWithOtherConfiguration(SmtpConfiguration otherConfiguration)
        {
            Name = otherConfiguration.Name;
            FromEmailAddress = otherConfiguration.FromEmailAddress;
            ToEmailAddress = otherConfiguration.ToEmailAddress;
            HostName = otherConfiguration.HostName;
            UserName = otherConfiguration.UserName;
            Password = otherConfiguration.Password;
            EmailSubjectPrefix = otherConfiguration.EmailSubjectPrefix;
            UseSSL = otherConfiguration.UseSSL;
            Port = otherConfiguration.Port;
            TimeoutInSeconds = otherConfiguration.TimeoutInSeconds;
            IsEnabled = otherConfiguration.IsEnabled;
            SynchronizerUrl = otherConfiguration.SynchronizerUrl;
        }

        private string DecryptPassword(string encryptedPassword)
        {
            // A new CryptoService is created for each call, and no instance is kept between calls.
            ICryptoService crypto = new CryptoService();
            return crypto.DecodeSynchronizerPassword(encryptedPassword, Guid.Empty);
        }

        private string CryptPassword(string plainTextPassword)
        {
            ICryptoService crypto = new CryptoService();
            return crypto.EncodeSynchronizerPassword(plainTextPassword, Guid.Empty);
        }
    }
}
