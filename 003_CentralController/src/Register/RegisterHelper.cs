/*
 * Manages registration. GetNewRawCode builds a JSON record of the current time, hardware serial,
 * version and release, encrypts it and stores it in ConfigHelper. UpdateRegisterCode accepts an
 * encrypted register code only if it matches both that stored raw code and this machine, then
 * stores it. GetCurrentAuthLevel later decodes the stored register code to report the licence
 * level or why there is none. The two values kept in ConfigHelper are the state shared between
 * these steps, so a raw code must be generated before any register code can be accepted.
 */
using AuthorLib;
using CentralController.Models.CustomExceptionModel;
using CentralParse.Helper;
using LogSaver;
using System;
using static AuthorLib.AuthorHelper;
using TranslateLib;
using EncryptLib;

namespace CentralController.Register
{
    /// <summary>
    /// 注册帮助类
    /// </summary>
    partial class RegisterHelper
    {
        #region 字段

        // 自身单例
        private static RegisterHelper _instance = null;

        #endregion

        #region 构造

        // 私有构造函数
        private RegisterHelper()
        {

        }

        /// <summary>
        /// 获取当前的单例模型
        /// </summary>
        /// <returns></returns>
        public static RegisterHelper GetInstance()
        {
            // Created on the first call and reused after that, so every caller shares one helper.
            if (_instance == null)
            {
                _instance = new RegisterHelper();
            }
            return _instance;
        }

        #endregion

        /// <summary>
        /// 生成新的加密后的原始码（同时保存至本地）
        /// </summary>
        /// <returns></returns>
        public string GetNewRawCode()
        {
            // 获取版本号和发布日期
            string version = LanguageDictionary.s_version;
            string release = LanguageDictionary.s_release;
            // 生成原始码(Json格式)
            RawCodeInfo rawCodeInfo = new RawCodeInfo()
            {
                RawTime = DateTime.Now,
                HarewareSN = _getHarewareSN(),
                Version = version,
                ReleasedTime = release,
            };
            // RawTime is serialized with the rest, and UpdateRegisterCode later requires the
            // register code's RawTime to equal this value exactly.
            string rawCodeStr = JsonHelper.SerializeObject(rawCodeInfo);
            // 原始码加密
            string encryptRawCodeStr = EncryptHelper.EncryRawCode(rawCodeStr);
            // Overwrites any earlier raw code, so a register code issued for an older raw code no
            // longer passes the RawTime comparison in UpdateRegisterCode.
            ConfigHelper.GetInstance().EncryptRawCode = encryptRawCodeStr;
            return encryptRawCodeStr;
        }

        /// <summary>
        /// 更新注册码（并保存至文件）
        /// </summary>
        /// <param name="encryptRegString">"加密后的注册串"</param>
        public void UpdateRegisterCode(string encryptRegString)
        {
            // 首先获取原始码，若原始码为空，提示弹窗
            string encryptRawCodeStr = ConfigHelper.GetInstance().EncryptRawCode;
            // Checked outside the try, so this RegisterException reaches the caller unchanged.
            if (string.IsNullOrEmpty(encryptRawCodeStr))
            {
                throw new RegisterException(LanguageDictionary.Get("原始码不存在！"));
            }
            try
            {
                // 之后对cryptRegCode注册码解密，获取序列号，若不等于本机序列号则弹窗
                RegisterCodeContent regCodeContent = _createRegCodeContent(encryptRegString);
                // The register code carries, as a JSON string inside its own JSON, the raw code it
                // was issued for.
                RawCodeInfo curRawCodeInfo = JsonHelper.DeserializeJsonToObject<RawCodeInfo>(regCodeContent.RawCodeString);
                string localSN = _getHarewareSN();
                if (curRawCodeInfo.HarewareSN != localSN)
                {
                    throw new RegisterException(LanguageDictionary.Get("注册码错误！请联系管理员获取新的注册码！"));
                }
                // 最后解密cryptRawCode，获取原始码，比对是否一致，若不一致弹窗。一致表示合法的注册码
                RawCodeInfo localRawCodeInfo = JsonHelper.DeserializeJsonToObject<RawCodeInfo>(EncryptHelper.DecryptRawCode(encryptRawCodeStr));
                // Serial and RawTime must both match the stored raw code. For example, if a raw
                // code is generated twice and the register code was made from the first one, the
                // RawTimes differ and it is rejected.
                if (!curRawCodeInfo.HarewareSN.Equals(localRawCodeInfo.HarewareSN) || !curRawCodeInfo.RawTime.Equals(localRawCodeInfo.RawTime))
                {
                    throw new RegisterException(LanguageDictionary.Get("注册失败！原始码不匹配！"));
                }
                // Stored only after every check has passed; GetCurrentAuthLevel reads it from
                // here.
                ConfigHelper.GetInstance().EncryptRegCode = encryptRegString;
            }
            catch (RegisterException regExc)
            { 
                // Rethrown as a plain Exception with the same message, so callers get the specific
                // reason without having to catch RegisterException.
                throw new Exception(regExc.Message);
            }
            catch (Exception e)
            {
                // Any other failure, such as a decryption or JSON error, is logged with its own
                // message and replaced by a generic message for the user.
                LogTxtSaver.GetInstance().Save(e.Message, DateTime.Now);
                throw new Exception(LanguageDictionary.Get("注册失败！请输入正确的注册码！"));
            }
        }

        /// <summary>
        /// 获取当前注册码等级
        /// </summary>
        public Tuple<EAuthLevel, string> GetCurrentAuthLevel()
        {
            // 获取注册码
            string encryptRegCode = ConfigHelper.GetInstance().EncryptRegCode;
            // 若注册码为空
            if (string.IsNullOrEmpty(encryptRegCode))
            {
                // Reports failure as level Null with a message instead of throwing; the message is
                // empty only on success.
                return new Tuple<EAuthLevel, string>(EAuthLevel.Null, LanguageDictionary.Get("请先注册！"));
            }
            // 解密注册码
            try
            {
                RegisterCodeContent regCodeContent = _createRegCodeContent(encryptRegCode);
                RawCodeInfo curRawCodeInfo = JsonHelper.DeserializeJsonToObject<RawCodeInfo>(regCodeContent.RawCodeString);
                string localSN = _getHarewareSN();
                if (curRawCodeInfo.HarewareSN != localSN)
                {
                    return new Tuple<EAuthLevel, string>(EAuthLevel.Null, LanguageDictionary.Get("注册码错误！请联系管理员获取新的注册码！"));
                }
                // 判断注册码是否已经过期
                if (regCodeContent.ValidDays >= 0)
                {
                    // A negative ValidDays skips this block, so that code never expires. Expiry
                    // counts from the raw code's RawTime, not from when registration happened:
                    // with ValidDays 30 the code is valid until 30 days after the raw code was
                    // generated, and with ValidDays 0 it expires at that moment.
                    TimeSpan validTime = TimeSpan.FromDays(regCodeContent.ValidDays);
                    DateTime rawTime = curRawCodeInfo.RawTime;
                    if (rawTime + validTime < DateTime.Now)
                    {
                        return new Tuple<EAuthLevel, string>(EAuthLevel.Null, LanguageDictionary.Get("注册码已过期！请联系管理员获取新的注册码！"));
                    }
                }
                // No comparison with the stored raw code happens here; only this machine's serial
                // and the expiry are checked.
                return new Tuple<EAuthLevel, string>(regCodeContent.AuthLevel, "");
            }
            catch (Exception e)
            {
                // Any decryption or parse failure is reported as level Null, with the exception
                // message appended.
                return new Tuple<EAuthLevel, string>(EAuthLevel.Null, LanguageDictionary.Get("获取注册码失败！原因为：") + e.Message);
            }
        }

        /// <summary>
        ///  通过加密字符串新建一个"注册码类实例"
        /// </summary>
        /// <param name="encryptRegString"></param>
        /// <returns></returns>
        private RegisterCodeContent _createRegCodeContent(string encryptRegString)
        {
            // Decrypts with the register-code routine, then deserializes the JSON into
            // RegisterCodeContent; failures throw to the caller, and both callers catch them.
            string decryptRegString = EncryptHelper.DecryptRegisterCode(encryptRegString);
            return JsonHelper.DeserializeJsonToObject<RegisterCodeContent>(decryptRegString);
        }
    }
}
