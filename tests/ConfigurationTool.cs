using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using RENBEVIA.Shared;
using RENBEVIAConfiguration;

namespace RENBEVIA.Tests
{
    /// <summary>
    /// The settings tool's Main as Program creates and shows it, holding the given settings where
    /// the service's would come over the pipe, which Mono cannot open.
    /// </summary>
    internal sealed class ConfigurationTool : IDisposable
    {
        public readonly Main Form = new Main();

        static ConfigurationTool()
        {
            // The installer makes the settings folder, which the settings tool watches.
            Directory.CreateDirectory(RENBEVIAUtils.SettingsPath);
        }

        public ConfigurationTool(string settingsText)
        {
            Field("settings").SetValue(Form, new Settings(settingsText));
            Form.Show();
        }

        public object Call(string method, params object[] arguments)
        {
            return typeof(Main).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, arguments);
        }

        public TextBox TextBox(string name)
        {
            return (TextBox)Field(name).GetValue(Form);
        }

        public void Dispose()
        {
            ((Mutex)Field("mutexSingInstApp").GetValue(Form)).Dispose();
            Form.Dispose();
        }

        public static FieldInfo Field(string name)
        {
            return typeof(Main).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
        }
    }

    /// <summary>
    /// Closes the message boxes shown while it lives, keeping their texts (Mono's message box
    /// holds its text in msgbox_text).
    /// </summary>
    internal sealed class MessageBoxes : IDisposable
    {
        public readonly List<string> Texts = new List<string>();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

        public MessageBoxes()
        {
            timer.Interval = 50;
            timer.Tick += CloseMessageBoxes;
            timer.Start();
        }

        private void CloseMessageBoxes(object sender, EventArgs e)
        {
            foreach (Form form in new List<Form>(System.Linq.Enumerable.Cast<Form>(Application.OpenForms)))
            {
                FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                if (text != null)
                {
                    Texts.Add((string)text.GetValue(form));
                    form.Close();
                }
            }
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
