/*
 * Holds an import message with a counter that advances on each read, and a total from which
 * percentage progress is derived.
 */
using System;

namespace ImportCFDI.BusinessLayer
{
    public class CLS_ImportMessage
    {
        private int _Counter = 1;
        private int _Progress;
        public string Title { get; set; }
        public string Content { get; set; }
        /// <summary>
        /// Each read returns the current value and then increments it.
        /// </summary>
        public int Counter { get => _Counter++; set => _Counter = value; }

        public int Total { get; set; }
        public int Progress { get
            {
                // Example: a counter of 3 and a total of 4 give 75.
                _Progress = Convert.ToInt32(Math.Round((double)(_Counter * 100) / Total));
                return _Progress;
            }
            set => _Progress = value; 
        }

    }
}
