using System.Reflection;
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
