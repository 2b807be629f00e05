/*
 * Stores one named setting as a key-value row, with the key as primary key and a change timestamp.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace ZaldaLor.Synchronizer.Domain.Entity
{
    public class ApplicationSetting
    {
        [Key]
        [MaxLength(128)]
        public string Key { get; set; }
        
        public string Value { get; set; }
        
        public DateTime ChangedDate { get; set; }

        public ApplicationSetting()
        {
        }
        
        public ApplicationSetting(string key, string value)
        {
            Key = key;
            Value = value;
            // Stamped in UTC; the parameterless constructor leaves DateTime.MinValue.
            ChangedDate = DateTime.UtcNow;
        }
    }
}
