/*
 * Keeps two encoded code strings, rawCode and registerCode, in SystemConfig.xml in the application
 * base directory, and caches them in memory. The single instance reads the file once, when the
 * class is first used. If the file is missing, it creates the file with both elements empty. If
 * reading fails, it shows a translated error box and logs the message. Each property setter
 * updates the cached value first, then rewrites only the matching element in the file.
 */
using System;
using System.IO;
using System.Windows;
using System.Xml;
using LogSaver;
using TranslateLib;

namespace CentralController
{
    class ConfigHelper
    {
        /// <summary>
        /// Path built once from the application base directory; every later read and write uses it.
        /// </summary>
        private string _fullName;

        private string _encryptRawCode;
        private string _encryptRegCode;

        private ConfigHelper()
        {
            _fullName = string.Format("{0}{1}", AppDomain.CurrentDomain.BaseDirectory, "SystemConfig.xml");
            try
            {
                _readConfigInfos(_fullName);
            }
            catch (Exception e)
            {
                MessageBox.Show(LanguageDictionary.Get("读取配置出错！"), LanguageDictionary.Get("警告"), MessageBoxButton.OK,
                    MessageBoxImage.Error);
                LogTxtSaver.GetInstance().Save("[Read Config Error]"+e.Message, DateTime.Now);
            }
        }
        /// <summary>
        /// Static field initializer, so the constructor and its file read run only once, on first
        /// access to the class.
        /// </summary>
        private static readonly ConfigHelper _instance = new ConfigHelper();
        public static ConfigHelper GetInstance()
        {
            return _instance;
        }

        private void _readConfigInfos(string fullName)
        {
            XmlDocument doc = new XmlDocument();
            if (!File.Exists(fullName))
            {
                doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", null));
                XmlElement root = doc.CreateElement("root");
                doc.AppendChild(root);

                XmlElement rawCodeEle = doc.CreateElement("rawCode");
                _encryptRawCode = "";
                rawCodeEle.InnerText = _encryptRawCode;
                root.AppendChild(rawCodeEle);

                // ReSharper disable once StringLiteralTypo
                XmlElement serivceCodeEle = doc.CreateElement("registerCode");
                _encryptRegCode = "";
                serivceCodeEle.InnerText = _encryptRegCode;
                root.AppendChild(serivceCodeEle);

                doc.Save(fullName);
            }
            else
            {
                doc.Load(fullName);
                var rootEle = doc.DocumentElement;
                // A missing element leaves the field null, unlike a newly created file, where both
                // fields are empty strings.
                _encryptRawCode = _getNodeContent(rootEle, "rawCode");
                _encryptRegCode = _getNodeContent(rootEle, "registerCode");
            }
        }
        private string _getNodeContent(XmlElement rootElement, string nodeName)
        {
            var nodes = rootElement.GetElementsByTagName(nodeName);
            if (nodes != null && nodes.Count > 0)
            {
                // Only the first matching element anywhere under the root counts; with two rawCode
                // elements, the first one's text is returned.
                return nodes[0].InnerText;
            }
            return null;
        }

        public string EncryptRawCode
        {
            get => _encryptRawCode; 
            set
            {
                _encryptRawCode = value;
                // The cache is set before the write, so if the write fails silently the getter
                // still returns the new value while the file keeps the old one.
                _modifyConfig("rawCode", _encryptRawCode);
            }
        }

        public string EncryptRegCode
        {
            get => _encryptRegCode;
            set
            {
                _encryptRegCode = value;
                // ReSharper disable once StringLiteralTypo
                _modifyConfig("registerCode", _encryptRegCode);
            }
        }

        /// <summary>
        /// Reloads the file on every call instead of keeping a document. If the element is absent,
        /// nothing is saved, and any load or save exception is swallowed.
        /// </summary>
        private void _modifyConfig(string itemName, string itemValue)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(_fullName);
                var nodes = doc.DocumentElement.GetElementsByTagName(itemName);
                if (nodes != null && nodes.Count > 0)
                {
                    nodes[0].InnerText = itemValue;
                    doc.Save(_fullName);
                }
            }
            catch
            {
            }
        }
    }
}
