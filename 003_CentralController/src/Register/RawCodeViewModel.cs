/*
 * Drives the dialog that produces this machine's encrypted raw code. GenerateCommand runs
 * RegisterHelper.GetNewRawCode on a thread-pool thread and posts the result back through
 * _asyncContext into RawCode, showing the in-progress indicator until then. Once RawCode is
 * non-empty, Gene2DCodeCommand renders it as a QR code in a TwoDCodeWindow, and CopyCloseCommand
 * copies it to the clipboard and calls the close delegate. _isGenerating is the shared flag that
 * keeps a second generation from starting while one runs. The remaining properties expose label
 * texts read once from LanguageDictionary when the object is created.
 */
using CentralController.Models;
using CentralController.Models.CustomExceptionModel;
using CentralController.Services;
using CentralParse.Helper;
using EncryptLib;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using static AuthorLib.AuthorHelper;
using TranslateLib;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using LogSaver;
using Microsoft.Win32;
using QRCoder;
using static LogSaver.LogTxtSaver;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Threading;

namespace CentralController.Register
{
    /// <summary>
    /// 原始码视图模块
    /// </summary>
    public class RawCodeViewModel:INotifyPropertyChanged
    {
        #region const

        #endregion

        #region 字段

        /// <summary>
        /// 异步句柄
        /// </summary>
        private IAsyncContext _asyncContext = new AsyncContext();

        /// <summary>
        /// 原始码
        /// </summary>
        private string _rawCode;

        /// <summary>
        /// 关闭委托方法
        /// </summary>
        private Action _closeAction;

        /// <summary>
        /// 生成Command
        /// </summary>
        private RelayCommand _generateCommand;

        /// <summary>
        /// 是否在生成中
        /// </summary>
        private int _isGenerating = 0;

        /// <summary>
        /// "生成中..."动画是否显示
        /// </summary>
        private Visibility _showGenerating = Visibility.Hidden;

        /// <summary>
        /// "二维码"命令
        /// </summary>
        private RelayCommand _gene2DCodeCommand;

        /// <summary>
        /// "复制并关闭"命令
        /// </summary>
        private RelayCommand _copyCloseCommand;

        /// <summary>
        /// "原始码"标题文本
        /// </summary>
        private string _rawCodeTitleText = LanguageDictionary.Get("生成原始码");

        /// <summary>
        /// "将以下生成的原始码发送给管理员，获得注册码"
        /// </summary>
        private string _rawCodeTipsText = LanguageDictionary.Get("生成原始码提示");

        /// <summary>
        /// "生成"文本
        /// </summary>
        private string _generateText = LanguageDictionary.Get("生成");

        /// <summary>
        /// "生成中..."文本
        /// </summary>
        private string _generatingText = LanguageDictionary.Get("生成中...");

        /// <summary>
        /// "二维码"文本
        /// </summary>
        private string _qrCodeText = LanguageDictionary.Get("二维码");

        /// <summary>
        /// "复制并关闭"文本
        /// </summary>
        private string _copyCloseText = LanguageDictionary.Get("复制并关闭");


        #endregion

        #region 构造和析构
        /// <summary>
        /// The delegate is stored and invoked only by CopyCloseCommand; this view model closes
        /// nothing by itself.
        /// </summary>
        public RawCodeViewModel(Action closeAction)
        {
            _closeAction = closeAction;
        }

        #endregion

        #region 属性

        /// <summary>
        /// 原始码
        /// </summary>
        public string RawCode
        {
            get
            {
                return _rawCode;
            }
            set
            {
                _rawCode = value;
                OnPropertyChanged("RawCode");
            }
        }
        /// <summary>
        /// 生成Command
        /// </summary>
        public ICommand GenerateCommand
        {
            get
            {
                // Created on first read and then reused, so every binding gets the same command.
                // The canExecute lambda disables the button while _isGenerating is 1, and the
                // final true asks MvvmLight to hold the delegates' target strongly.
                if (_generateCommand == null)
                {
                    _generateCommand = new RelayCommand(() =>
                    {
                        _generateRawCode();
                    }, () =>
                    {
                        return _isGenerating == 0;
                    }, true);
                }
                return _generateCommand;
            }
        }
        /// <summary>
        /// 生成原始码
        /// </summary>
        private void _generateRawCode()
        {
            // Atomic test-and-set: only the caller that changes _isGenerating from 0 to 1
            // proceeds, so a double click, or a call that bypasses CanExecute while a generation
            // runs, does nothing.
            if (0 == Interlocked.CompareExchange(ref _isGenerating, 1, 0))
            {
                ShowGenerating = Visibility.Visible;
                // Generation runs off the UI thread, so the window stays responsive and the
                // in-progress indicator can be shown.
                ThreadPool.QueueUserWorkItem((x) =>
                {
                    // GetNewRawCode also stores the encrypted raw code in ConfigHelper, and that
                    // stored value is what UpdateRegisterCode later checks a register code
                    // against.
                    string rawCode = RegisterHelper.GetInstance().GetNewRawCode();
                    // 同步对象的方式通知主线程更新控件
                    _asyncContext.AsyncPost((k) =>
                    {
                        // The bound properties and the message box are updated inside the posted
                        // callback, not on the pool thread; rawCode is captured from the outer
                        // lambda so the callback sees the generated value.
                        RawCode = rawCode;
                        ShowGenerating = Visibility.Hidden;
                        MessageBox.Show(LanguageDictionary.Get("生成成功！"), LanguageDictionary.Get("温馨提示"), MessageBoxButton.OK, MessageBoxImage.Information);
                    }, null);
                    // Cleared on the pool thread right after the update is posted, so a later
                    // Generate call can pass the CompareExchange again.
                    Interlocked.Exchange(ref _isGenerating, 0);
                });
            }
        }

        /// <summary>
        /// "生成中..."动画是否显示
        /// </summary>
        public Visibility ShowGenerating
        {
            get
            {
                return _showGenerating;
            }
            set
            {
                _showGenerating = value;
                OnPropertyChanged("ShowGenerating");
            }
        }

        /// <summary>
        /// "二维码"命令
        /// </summary>
        public ICommand Gene2DCodeCommand
        {
            get
            {
                if (_gene2DCodeCommand == null)
                {
                    _gene2DCodeCommand = new RelayCommand(() =>
                    {
                        _gene2DCode();
                    }, () =>
                    {
                        // Enabled only once a raw code exists, since there is nothing to encode
                        // before that.
                        return !string.IsNullOrEmpty(_rawCode);
                    }, true);
                }
                return _gene2DCodeCommand;
            }
        }
        /// <summary>
        /// 生成二维码，并显示
        /// </summary>
        private void _gene2DCode()
        {
            // ECC level Q lets the symbol still be read with about a quarter of its codewords
            // damaged. Each object is a using declaration, disposed when the method returns, which
            // is after ShowDialog has closed the window.
            using var generator = new QRCodeGenerator();
            using var qrcode = generator.CreateQrCode(_rawCode, QRCodeGenerator.ECCLevel.Q);
            using var code = new QRCode(qrcode);
            // 5 pixels per module, black modules on white, no overlay icon, and quiet zones drawn
            // around the symbol.
            using var bitMap = code.GetGraphic(5, Color.Black, Color.White, null, 15, 6, true);
            var window = new TwoDCodeWindow(ConvertBitmapToBitmapImage(bitMap));
            // ShowDialog blocks until the QR window is closed.
            window.ShowDialog();
        }
        /// <summary>
        /// Bitmap to Image
        /// </summary>
        private BitmapImage ConvertBitmapToBitmapImage(Bitmap wbm)
        {
            // Encodes the GDI+ bitmap as PNG in memory and decodes that into a WPF BitmapImage
            // that the window can display.
            BitmapImage image = new System.Windows.Media.Imaging.BitmapImage();
            using (MemoryStream ms = new System.IO.MemoryStream())
            {
                wbm.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                image.BeginInit();
                // Save leaves the stream positioned at its end, so it is rewound before WPF reads
                // it.
                ms.Seek(0, System.IO.SeekOrigin.Begin);
                image.StreamSource = ms;
                // OnLoad makes EndInit read the whole stream at once, so the image stays valid
                // after the using block disposes the MemoryStream.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
            }
            return image;
        }

        /// <summary>
        /// "复制并关闭"命令
        /// </summary>
        public ICommand CopyCloseCommand
        {
            get
            {
                if (_copyCloseCommand == null)
                {
                    _copyCloseCommand = new RelayCommand(() =>
                    {
                        _copyClose();
                    }, () =>
                    {
                        // Same lazy pattern as the other commands; enabled only while a raw code
                        // exists.
                        return !string.IsNullOrEmpty(_rawCode);
                    }, true);
                }
                return _copyCloseCommand;
            }
        }
        /// <summary>
        /// 复制注册码，并关闭自身
        /// </summary>
        private void _copyClose()
        {
            // 复制生成的原始码
            if (!string.IsNullOrEmpty(_rawCode))
            {
                // The copy is skipped when there is no raw code, but the close delegate below
                // still runs in either case.
                Clipboard.SetDataObject(_rawCode);
            }
            _closeAction();
        }

        /// <summary>
        /// "原始码"标题文本
        /// </summary>
        public string RawCodeTitleText
        {
            get
            {
                return _rawCodeTitleText;
            }
            set
            {
                // The label setters let texts be replaced at runtime and notify bindings; the
                // initial values come from LanguageDictionary when the view model is built.
                _rawCodeTitleText = value;
                OnPropertyChanged("RawCodeTitleText");
            }
        }
        /// <summary>
        /// "将以下生成的原始码发送给管理员，获得注册码"
        /// </summary>
        public string RawCodeTipsText
        {
            get
            {
                return _rawCodeTipsText;
            }
            set
            {
                _rawCodeTipsText = value;
                OnPropertyChanged("RawCodeTipsText");
            }
        }
        /// <summary>
        /// "生成"文本
        /// </summary>
        public string GenerateText
        {
            get
            {
                return _generateText;
            }
            set
            {
                _generateText = value;
                OnPropertyChanged("GenerateText");
            }
        }
        /// <summary>
        /// "生成中..."文本
        /// </summary>
        public string GeneratingText
        {
            get
            {
                return _generatingText;
            }
            set
            {
                _generatingText = value;
                OnPropertyChanged("GeneratingText");
            }
        }
        /// <summary>
        /// "二维码"文本
        /// </summary>
        public string QrCodeText
        {
            get
            {
                return _qrCodeText;
            }
            set
            {
                _qrCodeText = value;
                OnPropertyChanged("QrCodeText");
            }
        }
        /// <summary>
        /// "复制并关闭"文本
        /// </summary>
        public string CopyCloseText
        {
            get
            {
                return _copyCloseText;
            }
            set
            {
                _copyCloseText = value;
                OnPropertyChanged("CopyCloseText");
            }
        }


        #endregion

        #region 通知属性

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the named property; the names passed by the setters must
        /// match the property names for WPF bindings to update.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
