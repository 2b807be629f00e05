/*
 * Form model for the log-on page. Data annotations set the field labels, require a user name and
 * mark the password for password-style rendering.
 */
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;

namespace ZaldaLor.Synchronizer.Models
{
   public class LogOnModel
   {
#pragma warning disable CS8618 // Non-nullable property 'UserName' must contain a value when exiting constructor. Consider declaring as nullable.
      [Required]
#pragma warning restore CS8618 // Non-nullable property 'UserName' must contain a value when exiting constructor. Consider declaring as nullable.
      [Display(Name = "User name")]
      public string UserName { get; set; }

      [Display(Name = "Domain")]
      public string Domain { get; set; }
      /// <summary>
      /// AllowHtml lets the password contain markup-like characters without MVC request validation
      /// rejecting the post.
      /// </summary>
      [AllowHtml]
      [DataType(DataType.Password)]
      [Display(Name = "Password")]
      public string Password { get; set; }

      [Display(Name = "Remember me")]
      public bool RememberMe { get; set; }
   }
}
