using AESCore;
using System;
using Microsoft.AspNetCore.Http;
using System.Text;

namespace CentralControlApi.Helper
{
    public class CommonHelper
    {
        public static string GetGUID()
        {
            return MySql.MySqlHelper.GetGUID();
        }

        /// <summary>
        /// The user id: the first ';' field of the Bearer token that Login issued.
        /// </summary>
        public static string GetUserIDFromHttpRequest(HttpRequest request)
        {
            string token = request.Headers["Authorization"].ToString().Replace("Bearer ", "");
            return AesLib.AESDEncrypt(token).Split(';')[0];
        }

        /// <summary>
        /// Hex MD5 of the text, the form in which passwords are stored.
        /// </summary>
        public static string MD5(string text)
        {
            return Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLower();
        }
    }
}
