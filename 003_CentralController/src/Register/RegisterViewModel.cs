/*
 * Backs the registration dialog. The encrypted register code the user enters is bound to
 * EncryptRegString; SubmitCommand passes it to RegisterHelper.UpdateRegisterCode, and
 * CancelCommand closes without registering. The close delegate receives true only after a
 * successful registration and false on cancel, so the caller can tell the two apart. A failed
 * registration shows the exception message in a warning box and leaves the dialog open for another
 * attempt.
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
using System.ComponentModel;

namespace CentralController.Register
{
    /// <summary>
    /// 注册视图模块
    /// </summary>
    class RegisterViewModel: INotifyPropertyChanged
    {
        #region const

        #endregion

        #region 字段

        /// <summary>
        /// 关闭时委托方法
        /// </summary>
        private Action<bool> _closeAction;

        /// <summary>
        /// 加密后的注册字符串
        /// </summary>
        private string _encryptRegString;

        /// <summary>
        /// 确认Command
        /// </summary>
        private RelayCommand _submitCommand;

        /// <summary>
        /// 取消Command
        /// </summary>
        private RelayCommand _cancelCommand;

        /// <summary>
        /// 标题文本
        /// </summary>
        private string _registerTitleText = LanguageDictionary.Get("注册");

        /// <summary>
        /// 温馨提示：注册码只能使用一台计算机注册，请谨慎输入
        /// </summary>
        private string _registerTipText = LanguageDictionary.Get("注册提示");

        /// <summary>
        /// 确认
        /// </summary>
        private string _submitText = LanguageDictionary.Get("确认");

        /// <summary>
        /// 取消
        /// </summary>
        private string _cancelText = LanguageDictionary.Get("取消");



        #endregion

        #region 构造和析构
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="closeAction"></param>
        public RegisterViewModel(Action<bool> closeAction)
        {
            // The delegate is called with true after a successful submission and with false on
            // cancel.
            _closeAction = closeAction;
        }


        #endregion

        #region 属性

        /// <summary>
        /// 加密后的注册字符串
        /// </summary>
        public string EncryptRegString
        {
            get
            {
                return _encryptRegString;
            }
            set
            {
                _encryptRegString = value;
                // SubmitCommand's CanExecute reads _encryptRegString, so the button is enabled
                // once this is non-empty.
                OnPropertyChanged("EncryptRegString");
            }
        }
        /// <summary>
        /// 确认Command
        /// </summary>
        public ICommand SubmitCommand
        {
            get
            {
                // Created once on first read; enabled only for a non-empty register string, and
                // true tells MvvmLight to hold the delegates' target strongly.
                if (_submitCommand == null)
                {
                    _submitCommand = new RelayCommand(() =>
                    {
                        _submit();
                    }, () =>
                    {
                        return !string.IsNullOrEmpty(_encryptRegString);
                    }, true);
                }
                return _submitCommand;
            }
        }
        /// <summary>
        /// 提交注册码
        /// </summary>
        private void _submit()
        {
            try
            {
                // UpdateRegisterCode throws with a user-readable message on each failure path, so
                // the catch below can show e.Message directly.
                RegisterHelper.GetInstance().UpdateRegisterCode(_encryptRegString);
                // Reached only when no exception was thrown, so true means the register code was
                // stored.
                _closeAction(true);
            }
            catch(Exception e)
            {
                // The dialog stays open, so the user can correct the code and submit again.
                MessageBox.Show(e.Message, LanguageDictionary.Get("警告"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// 取消Command
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    // No CanExecute is given, so Cancel is always enabled; false tells MvvmLight
                    // not to hold a strong reference to the action's target.
                    _cancelCommand = new RelayCommand(() =>
                    {
                        _cancel();
                    }, false);
                }
                return _cancelCommand;
            }
        }
        /// <summary>
        /// 取消（关闭注册窗体的操作）
        /// </summary>
        private void _cancel()
        {
            _closeAction(false);
        }

        /// <summary>
        /// 标题文本
        /// </summary>
        public string RegisterTitleText
        {
            get
            {
                return _registerTitleText;
            }
            set
            {
                // The label setters notify bindings; the initial texts come from
                // LanguageDictionary when the view model is built.
                _registerTitleText = value;
                OnPropertyChanged("RegisterTitleText");
            }
        }
        /// <summary>
        /// 温馨提示：注册码只能使用一台计算机注册，请谨慎输入
        /// </summary>
        public string RegisterTipText
        {
            get
            {
                return _registerTipText;
            }
            set
            {
                _registerTipText = value;
                OnPropertyChanged("RegisterTipText");
            }
        }
        /// <summary>
        /// 确认
        /// </summary>
        public string SubmitText
        {
            get
            {
                return _submitText;
            }
            set
            {
                _submitText = value;
                OnPropertyChanged("SubmitText");
            }
        }
        /// <summary>
        /// 取消
        /// </summary>
        public string CancelText
        {
            get
            {
                return _cancelText;
            }
            set
            {
                _cancelText = value;
                OnPropertyChanged("CancelText");
            }
        }

        #endregion

        #region 通知属性

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given property name when a handler is attached; the names
        /// passed by the setters must match the property names.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
