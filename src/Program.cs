/*
 * Entry point: records whether the program was started without arguments, passes the first
 * argument to FormMain as its language if one is given, and runs the main window.
 */
using System;
using System.Windows.Forms;

namespace TellaDex
{
    static class Program
    {
        /// <summary>
        /// 无参数：用户自行启动；参数为语言（zh-Hans、zh-Hant、en-US）：由主程序启动
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Config.bSelfStart = args.Length == 0;
            if (args.Length > 0)
            {
                FormMain.str_lang = args[0];
            }
            Application.EnableVisualStyles();
            Application.Run(new FormMain());
        }
    }
}
