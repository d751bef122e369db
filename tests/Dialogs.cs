using System;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarira.Framework.Tests
{
    /// <summary>
    /// Answers, in order, the dialogs and message boxes that the next call opens: a timer started
    /// before the call ticks inside their modal loops.
    /// </summary>
    internal sealed class Dialogs : IDisposable
    {
        private readonly Timer _timer = new Timer { Interval = 50 };
        private readonly string[] _titles;
        private readonly Action<Form>[] _answers;
        private int _next;
        private int _waited;
        private string _unexpected;

        /// <summary>
        /// Pairs of a form's title and what to do with it.
        /// </summary>
        public Dialogs(params object[] titlesAndAnswers)
        {
            _titles = new string[titlesAndAnswers.Length / 2];
            _answers = new Action<Form>[titlesAndAnswers.Length / 2];
            for (int i = 0; i < _titles.Length; i++)
            {
                _titles[i] = (string)titlesAndAnswers[2 * i];
                _answers[i] = (Action<Form>)titlesAndAnswers[2 * i + 1];
            }
            _timer.Tick += Answer;
            _timer.Start();
        }

        public const string Message = "Data Access";

        private void Answer(object sender, EventArgs e)
        {
            // The form opened last is the one in front.
            Form front = null;
            Form answer = null;
            foreach (Form form in Application.OpenForms)
            {
                if (!form.Visible)
                    continue;
                front = form;
                if (_next < _titles.Length && form.Text == _titles[_next])
                    answer = form;
            }
            // Answered after this tick, so that a message box that the answer opens gets ticks too.
            if (answer != null)
            {
                _waited = 0;
                answer.BeginInvoke(_answers[_next++], answer);
            }
            // A form that no answer fits is closed after some seconds, and the test fails.
            else if (front != null && ++_waited > 100)
            {
                _unexpected = front.Text;
                front.Close();
                _waited = 0;
            }
        }

        public static Action<Form> Press(string button)
        {
            return form => Find<Button>(form, b => b.Text == button).PerformClick();
        }

        /// <summary>
        /// Answers an Open or Save As file dialog.
        /// </summary>
        public static Action<Form> ChooseFile(string fileName)
        {
            return form =>
            {
                Find<ComboBox>(form, c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
                Find<Button>(form, b => b.Text == "Open" || b.Text == "Save").PerformClick();
            };
        }

        public static T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            foreach (Control control in parent.Controls)
            {
                T found = control as T;
                if (found != null && match(found))
                    return found;
                found = Find(control, match);
                if (found != null)
                    return found;
            }
            return null;
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return Find<T>(parent, c => c.Name == name);
        }

        public void Dispose()
        {
            _timer.Dispose();
            Assert.True(_unexpected == null, "Not answered: " + _unexpected);
            Assert.True(_next == _titles.Length, _next + " of " + _titles.Length + " forms answered");
        }
    }
}
