using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace RTD2188_UPDATER.Tests
{
    /// <summary>
    /// Runs a test on a thread of its own with Form1 shown, as the window runs under Mono. A timer
    /// answers what the window opens: a file dialog gets the next of Files in its "File name:"
    /// box and its Open or Save button clicked, and a message box gets OK, its text kept in
    /// Messages.
    /// </summary>
    static class Window
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        public static readonly Queue<string> Files = new Queue<string>();
        public static readonly List<string> Messages = new List<string>();

        public static void Run(Action<Form1> test)
        {
            Exception error = null;
            Files.Clear();
            Messages.Clear();
            var thread = new Thread(() =>
            {
                try
                {
                    var form = new Form1();
                    var timer = new System.Windows.Forms.Timer { Interval = 100 };
                    timer.Tick += (sender, e) => Answer(form);
                    timer.Start();
                    form.Show();
                    try
                    {
                        test(form);
                    }
                    finally
                    {
                        timer.Stop();
                        form.Close();
                    }
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            thread.Start();
            thread.Join();
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        static void Answer(Form1 form)
        {
            foreach (Form open in new ArrayList(Application.OpenForms))
            {
                if (open == form || !open.Visible)
                    continue;
                FieldInfo text = open.GetType().GetField("msgbox_text", Private);
                if (text != null)
                {
                    Messages.Add((string)text.GetValue(open));
                    Find<Button>(open, b => b.Text == "OK").PerformClick();
                }
                else if (Files.Count > 0)
                {
                    Control label = Find<Label>(open, l => l.Text == "File name:");
                    Find<ComboBox>(open, c => c.GetType() == typeof(ComboBox) && Math.Abs(c.Top - label.Top) < 10).Text = Files.Dequeue();
                    Find<Button>(open, b => b.Text == "Open" || b.Text == "Save").PerformClick();
                }
            }
        }

        static T Find<T>(Control parent, Predicate<T> match) where T : Control
        {
            foreach (Control child in parent.Controls)
                if (child is T found && match(found))
                    return found;
            throw new InvalidOperationException("no " + typeof(T).Name + " in " + parent.Text);
        }

        public static void Click(Form1 form, string handler, EventArgs args = null)
        {
            typeof(Form1).GetMethod(handler, Private).Invoke(form, new object[] { form, args ?? EventArgs.Empty });
        }

        public static T Get<T>(Form1 form, string field)
        {
            return (T)typeof(Form1).GetField(field, Private).GetValue(form);
        }

        /// <summary>
        /// Chooses an image through the FW1... or FW2... button's file dialog.
        /// </summary>
        public static void Choose(Form1 form, string handler, string path)
        {
            Files.Enqueue(path);
            Click(form, handler);
        }

        /// <summary>
        /// Clicks Update and lets the window run until the worker has enabled the buttons again.
        /// </summary>
        public static void Update(Form1 form)
        {
            Click(form, "button_updateFW_Click");
            DateTime limit = DateTime.Now.AddMinutes(1);
            while (!Get<Button>(form, "button_readFw").Enabled && DateTime.Now < limit)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
