/*
 * Input models for account signup, profile update and captcha-based password reset, grouped as
 * nested classes under Input. Validation runs only through data annotations. Each Display name
 * fills the {0} placeholder in that property's error message, so a failed check reports the
 * labelled field.
 */
using Microsoft.AspNetCore.Http;
using System.ComponentModel.DataAnnotations;

namespace ZendeVio.Core.Models;

public class AuthService
{
    public class Input
    {
        public class Signup
        {
            /// <summary>
            /// StoreId has no validation attributes, so any value, including 0, passes model
            /// validation.
            /// </summary>
            public long StoreId { get; set; }

            [Display(Name = "帳號")]
            [Required(ErrorMessage = "{0}是必填欄位")]
            [StringLength(maximumLength: 20, ErrorMessage = "{0}不可超過20個字")]
            public string Username { get; set; }

            [Display(Name = "密碼")]
            [Required(ErrorMessage = "{0}是必填欄位")]
            [StringLength(maximumLength: 12, MinimumLength =6, ErrorMessage = "{0}長度需6~12位")]
            public string Password { get; set; }

            [Display(Name = "姓名")]
            [Required(ErrorMessage = "{0}是必填欄位")]
            public string Name { get; set; }

            [Display(Name = "電話")]
            public string Phone { get; set; }

            [Display(Name = "行動")]
            [Required(ErrorMessage = "{0}是必填欄位")]
            public string Mobile { get; set; }

            [Display(Name = "Email")]
            public string Email { get; set; }

            [Display(Name = "縣市")]
            public string County { get; set; }

            [Display(Name = "市區")]
            public string City { get; set; }

            [Display(Name = "郵遞區號")]
            public string ZipCode { get; set; }

            [Display(Name = "地址")]
            public string Address { get; set; }

            [Display(Name = "類型")]
            [Required(ErrorMessage = "{0}是必填欄位")]
            public short Type { get; set; }

            [Display(Name = "狀態")]
            public short Status { get; set; } = 0;

            [Display(Name = "備註")]
            public string Memo { get; set; }

            [Display(Name = "會員手機條碼")]
            public string MobileBarcode { get; set; }
        }
        /// <summary>
        /// Update has no Username, so that field cannot be changed through this model; Id and
        /// StoreId carry no validation attributes.
        /// </summary>
        public class Update
        {
            public long Id { get; set; }
            public long StoreId { get; set; }

            [Display(Name = "密碼")]
            [StringLength(maximumLength: 12, MinimumLength = 6, ErrorMessage = "{0}長度需6~12位")]
            public string Password2 { get; set; }

            [Display(Name = "姓名")]
            [Required(ErrorMessage = "{0}是必填欄位")]
            public string Name { get; set; }

            [Display(Name = "電話")]
            public string Phone { get; set; }

            [Display(Name = "行動")]
            [Required(ErrorMessage = "{0}是必填欄位")]
            public string Mobile { get; set; }

            [Display(Name = "Email")]
            public string Email { get; set; }

            [Display(Name = "縣市")]
            public string County { get; set; }

            [Display(Name = "市區")]
            public string City { get; set; }

            [Display(Name = "郵遞區號")]
            public string ZipCode { get; set; }

            [Display(Name = "地址")]
            public string Address { get; set; }

            [Display(Name = "狀態")]
            public short Status { get; set; } = 0;

            [Display(Name = "備註")]
            public string Memo { get; set; }

            [Display(Name = "會員手機條碼")]
            public string MobileBarcode { get; set; }
        }
        /// <summary>
        /// ResetPasswordCaptcha carries no validation attributes, so empty or null Username and
        /// Captcha values pass model validation.
        /// </summary>
        public class ResetPasswordCaptcha
        {
            [Display(Name = "帳號")]
            public string Username { get; set; }

            [Display(Name = "驗證碼")]
            public string Captcha { get; set; }
        }
        public class ResetPassword
        {
            [Display(Name = "帳號")]
            public string Username { get; set; }

            [Display(Name = "驗證碼")]
            public string Captcha { get; set; }

            /// <summary>
            /// Password is optional at the annotation level: null passes, and any supplied value
            /// must be 6 to 12 characters long.
            /// </summary>
            [Display(Name = "密碼")]
            [StringLength(maximumLength: 12, MinimumLength = 6, ErrorMessage = "{0}長度需6~12位")]
            public string Password { get; set; }
        }
    }
}
