using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using InvoiceAI.Infrastructure.Settings;
using InvoiceAI.Infrastructure.Storage;
using InvoiceAI.Infrastructure.Syrve;
using InvoiceAI.Stubs.Backend;
using Resto.Stubs;
using Xunit;

// The plug-in and the stand-ins keep static state (back-office data, licence monitor, settings), so
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InvoiceAI.Tests
{
    /// <summary>
    /// A fresh back office and a temporary folder for everything the plug-in writes, for the
    /// current test.
    /// </summary>
    internal sealed class PluginSandbox : IDisposable
    {
        private readonly IDisposable _root;

        public PluginSandbox()
        {
            Root = Path.Combine(Path.GetTempPath(), "invoiceai-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            _root = PluginStoragePath.UseRootForCurrentContext(Root);
            BackOfficeData.Reset();
        }

        public string Root { get; }

        /// <summary>
        /// Starts the backend stand-in with one organisation of the test's own and stores its id and
        /// key in the settings, as a completed activation would.
        /// </summary>
        public BackendServer StartBackend(string seedJson = null)
        {
            var server = new BackendServer(BackendSeed.FromJson(seedJson ??
                "{\"organizations\":[{\"id\":\"org-test\",\"apiKey\":\"key-test\",\"name\":\"Test org\",\"matchFeedbackEnabled\":true}]}"));
            var url = server.Start();
            var settings = InvoiceSettings.Load(CurrentCompany.Id);
            settings.BackendBaseUrl = url;
            settings.OrganizationId = "org-test";
            settings.OrganizationApiKey = "key-test";
            settings.ActivatedCompanyId = CurrentCompany.Id;
            settings.Save();
            return server;
        }

        public void Dispose()
        {
            _root.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>Drives WinForms from a test: pumping messages, private members, modal dialogs.</summary>
    internal static class Ui
    {
        /// <summary>Processes window messages until the condition holds; fails after the timeout.</summary>
        public static void PumpUntil(Func<bool> done, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out waiting");
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);

        public static object Call(object owner, string name, params object[] args) =>
            owner.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Single(method => method.Name == name && method.GetParameters().Length == args.Length)
                .Invoke(owner, args);

        /// <summary>
        /// Answers every modal form that opens while the action runs (dialogs and message boxes):
        /// the handler sees the form and closes it, for instance by setting DialogResult. Returns
        /// the captions of the forms it answered.
        /// </summary>
        public static string[] AnswerDialogs(Action action, Action<Form> answer)
        {
            var seen = new System.Collections.Generic.List<string>();
            var known = System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList();
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (var form in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => !known.Contains(f) && f.Visible).ToList())
                    {
                        known.Add(form);
                        seen.Add(form.Text);
                        answer(form);
                    }
                };
                timer.Start();
                action();
            }
            return seen.ToArray();
        }

        /// <summary>Hosts a control in a shown form, so it gets a handle and lays itself out.</summary>
        public static Form Host(Control control)
        {
            var form = new Form { Width = 1400, Height = 900, ShowInTaskbar = false };
            control.Dock = DockStyle.Fill;
            form.Controls.Add(control);
            form.Show();
            System.Windows.Forms.Application.DoEvents();
            return form;
        }
    }
}
