/*
 * Holds back TextChanged while the user types, raising it once after Delay milliseconds pass with
 * no further key press. The timer fires on a worker thread, so its handler marshals onto the UI
 * thread. Two flags let only that delayed call, or a change made without typing, reach the base
 * event.
 */
using System;
using System.Windows.Forms;
using System.Timers;

namespace CyleNia.TIProGUI
{
    public class DelayTextBox : System.Windows.Forms.TextBox
    {
        private int _delayTime = 1000; // Time in milliseconds
        private System.Timers.Timer DelayTimer;

        public int Delay
        {
            get { return _delayTime; }
            set
            {
                if (value == _delayTime)
                    return;

                _delayTime = value;
                DelayTimer.Interval = _delayTime;
            }
        }

        private bool _timerElapsed;
        private bool _keysPressed;
        public DelayTextBox()
        {
            DelayTimer = new System.Timers.Timer(_delayTime);
            DelayTimer.Elapsed += new ElapsedEventHandler(DelayTimer_Elapsed);
        }

        void DelayTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Stopping the timer gives one event per typing burst, and the flag lets the next
            // OnTextChanged through.
            DelayTimer.Enabled = false;
            _timerElapsed = true;
            if (InvokeRequired)
            {
                Invoke(new DelayOverHandler(DelayOver), null);
            }
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            if (DelayTimer.Enabled == false)
            {
                DelayTimer.Enabled = true;
            }
            else
            {
                // Turning the timer off and on again restarts the full Delay. With 1000 ms and
                // keys at 0, 400 and 900 ms, the event comes at about 1900 ms.
                DelayTimer.Enabled = false;
                DelayTimer.Enabled = true;
            }
            _keysPressed = true;
            base.OnKeyPress(e);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            if (_timerElapsed || !_keysPressed)
            {
                _timerElapsed = false;
                _keysPressed = false;

                base.OnTextChanged(e);
            }
        }

        private void DelayOver()
        {
            OnTextChanged(new System.EventArgs());
        }

        public delegate void DelayOverHandler();
    }
}
