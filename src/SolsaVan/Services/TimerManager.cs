/*
 * Runs a fixed list of timed actions on a background thread, first after an initial delay and then
 * repeatedly with a set gap between passes. The timer is one-shot and is re-armed only at the end
 * of each pass. As a result passes never overlap, and the gap is counted from when the previous
 * pass finished.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Threading;

namespace SolsaVan.Services
{
    class TimerManagerConfiguration
    {
        public TimerManagerConfiguration(int timer_period_seconds, int initial_period_seconds)
        {
            TimerPeriodSeconds = timer_period_seconds;
            InitialPeriodSeconds = initial_period_seconds;
        }
        public int TimerPeriodSeconds { get; private set; }
        public int InitialPeriodSeconds { get; private set; }
    }
    class TimerManager
    {
        private readonly static ILogger _logger = LogManager.GetCurrentClassLogger();
        private Timer _timer;
        private readonly IEnumerable<ITimerAction> _timerActions;
        private int _timer_period_seconds = 0;

        public TimerManager(IEnumerable<ITimerAction> timerActions, TimerManagerConfiguration timerManagerConfiguration)
        {
            _logger.Debug("Initialising timer manager with {0} second period and {1} second startup timeout", timerManagerConfiguration.TimerPeriodSeconds, timerManagerConfiguration.InitialPeriodSeconds);
            _timerActions = timerActions;
            _timer_period_seconds = timerManagerConfiguration.TimerPeriodSeconds;
            // Seconds are converted to milliseconds, so 20 becomes 20000. Timeout.Infinite as the
            // period makes the timer fire once, until Change re-arms it.
            _timer = new Timer(TimerActionCallback, null, timerManagerConfiguration.InitialPeriodSeconds * 1000, Timeout.Infinite);
        }

        private void TimerActionCallback(object state)
        {
            foreach (var action in _timerActions)
            {
                // Each action is isolated, so a failure neither skips the remaining actions nor
                // prevents the re-arm below.
                try
                {
                    _logger.Debug("Running timed action '" + action.Name + "'");
                    action.DoTimerAction();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error running timed action", ex);
                }
            }
            _timer.Change(_timer_period_seconds * 1000, Timeout.Infinite);
        }

    }
}
