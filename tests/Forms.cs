using System;
using System.Configuration;
using System.Configuration.Internal;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using GarvaRen;
using Xunit;

// The tests share the program's static globals and its database: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarvaRen.Tests
{
    /// <summary>The form as Program.Main makes and shows it, and its private parts.</summary>
    public static class Forms
    {
        static Forms()
        {
            // The configuration system Mono's System.Web installs once a SOAP client loads it reads
            // the entry assembly's settings, and the test host has none. Let it install, then put
            // back the one that reads the program's settings, as they stay in the program itself.
            ConfigurationManager.AppSettings.Get(0);
            FieldInfo system = typeof(ConfigurationManager).GetFields(BindingFlags.Static | BindingFlags.NonPublic).First(f => f.FieldType == typeof(IInternalConfigSystem));
            object settings = system.GetValue(null);
            RuntimeHelpers.RunClassConstructor(typeof(System.Web.HttpRuntime).TypeHandle);
            system.SetValue(null, settings);
            // The program works in the run folder, as the README's start command runs it.
            if (Environment.GetEnvironmentVariable("RUN") != null)
                Directory.SetCurrentDirectory(Environment.GetEnvironmentVariable("RUN"));
        }

        /// <summary>The central database of the central-services stand-in.</summary>
        public const string CentralDatabase = "Data Source=127.0.0.1,1433;Initial Catalog=Central;User ID=sa;Password=GarvaRen1;Connect Timeout=5;Enlist=false";

        public static DataTable Central(string query)
        {
            return DB.GetData(query, CentralDatabase);
        }

        public static object Value(string query)
        {
            return DB.GetData(query).Rows[0][0];
        }

        /// <summary>A file the stand-ins write in the run folder (tests/run sets RUN).</summary>
        public static string RunFile(string name)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("RUN") ?? "run", name);
        }

        public static frmBelmeRixService Start()
        {
            frmBelmeRixService form = new frmBelmeRixService();
            form.Show();
            Application.DoEvents();
            return form;
        }

        public static string Text(Form form, string control)
        {
            return form.Controls.Find(control, true)[0].Text;
        }

        public static object Field(object form, string name)
        {
            return typeof(frmBelmeRixService).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(form);
        }

        public static void Call(object form, string method, params object[] args)
        {
            typeof(frmBelmeRixService).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(form, args);
        }
    }
}
