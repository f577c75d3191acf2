/*
 * Sets up application-wide error logging, stops a second copy of the program from starting, and
 * only then points WPF at the main window. The three handlers cover the UI dispatcher, unobserved
 * tasks and the whole app domain. Each turns the exception into a text block with
 * ExceptionToString and writes it through LogTxtSaver. If logging itself throws, the handler logs
 * that failure once under a "处理函数" label.
 */
using LogSaver;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using TranslateLib;

namespace CentralController
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // The handlers are attached before the duplicate-instance check, so errors raised by
            // that check or by window creation are also logged.
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // The match is by process name and includes the current process. A lone launch sees 1;
            // a second launch sees 2, warns and exits.
            if (System.Diagnostics.Process.GetProcessesByName("CentralController").Length > 1)
            {
                MessageBox.Show(LanguageDictionary.Get("程序已启动，请勿重复打开!"), LanguageDictionary.Get("警告"), MessageBoxButton.OK, MessageBoxImage.Information);
                // Environment.Exit does not return, so StartupUri is never set and no main window
                // opens for the duplicate instance.
                Environment.Exit(0);
                return;
            }

            StartupUri = new Uri("MainWindow.xaml", UriKind.RelativeOrAbsolute);
        }

        /// <summary>
        /// 格式化错误日志
        /// </summary>
        /// <param name="ex">异常对象</param>
        /// <param name="info">额外信息（如调用的方法，参数等）</param>
        /// <returns></returns>
        private static string ExceptionToString(Exception ex, string info)
        {
            StringBuilder sb = new StringBuilder(string.Format("{0}, {1}发生了一个错误！{2}", DateTime.Now, info, Environment.NewLine));
            // When an inner exception exists, only its details are written; the outer exception's
            // source, type, message and stack trace are not logged.
            if (ex.InnerException == null)
            {
                sb.Append("【对象名称】：" + ex.Source + Environment.NewLine);
                sb.Append("【异常类型】：" + ex.GetType().Name + Environment.NewLine);
                sb.Append("【详细信息】：" + ex.Message + Environment.NewLine);
                sb.Append("【堆栈调用】：" + ex.StackTrace);
            }
            else
            {
                sb.Append("【对象名称】：" + ex.InnerException.Source + Environment.NewLine);
                sb.Append("【异常类型】：" + ex.InnerException.GetType().Name + Environment.NewLine);
                sb.Append("【详细信息】：" + ex.InnerException.Message + Environment.NewLine);
                sb.Append("【堆栈调用】：" + ex.InnerException.StackTrace);
            }
            return sb.ToString();
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                // Marking the exception handled keeps the application running after a UI-thread
                // error instead of letting WPF shut it down.
                e.Handled = true;
                string error = ExceptionToString(e.Exception, "UI线程");
                LogTxtSaver.GetInstance().Save(error, DateTime.Now);
            }
            catch (Exception ex)
            {
                string error = ExceptionToString(ex, "UI线程 处理函数");
                LogTxtSaver.GetInstance().Save(error, DateTime.Now);
            }
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                string error = ExceptionToString(e.Exception, "Task线程");
                LogTxtSaver.GetInstance().Save(error, DateTime.Now);
                // This is reached only after logging succeeds, so a logging failure leaves the
                // task exception unobserved.
                e.SetObserved();
            }
            catch (Exception ex)
            {
                string error = ExceptionToString(ex, "Task线程 处理函数");
                LogTxtSaver.GetInstance().Save(error, DateTime.Now);
            }
        }

        /// <summary>
        /// This event cannot cancel termination; an exception reaching here still ends the process
        /// after logging.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                string error;
                if (e.ExceptionObject is Exception ex)
                {
                    error = ExceptionToString(ex, "非UI线程");
                }
                else
                {
                    // ExceptionObject need not be an Exception; any other object is logged through
                    // its string form, without a timestamp.
                    error = string.Format("发生了一个错误！信息:{0}", e.ExceptionObject);
                }
                LogTxtSaver.GetInstance().Save(error, DateTime.Now);
            }
            catch (Exception ex)
            {
                string error = ExceptionToString(ex, "非UI线程 处理函数");
                LogTxtSaver.GetInstance().Save(error, DateTime.Now);
            }
        }
    }
}
