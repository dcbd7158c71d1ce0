using System;
using System.Threading;
using System.Windows.Forms;
using CalroLia.Features.PickupPath.TheProfileQueue;
using CalroLia.Models;
using Serilog;


namespace CalroLia.Features.Profiling
{
    class ProfileController
    {
        private bool _currentlyProfiling;
        private readonly ProfilingForm _profilingForm;

        public ProfileController(ProfileQueue profileQueue, ProfilingForm profilingForm)
        {
            _profilingForm = profilingForm;
            profileQueue.TaskEnqueued += _profileQueue_TaskEnqueued;
        }

        /// <summary>
        /// The first queued file opens the dialog on a new thread. Later files arriving while it is
        /// open are added to the same session instead.
        /// </summary>
        public void _profileQueue_TaskEnqueued(object sender, LocalFile args)
        {
            if (!_currentlyProfiling)
            {
                var t = new Thread(() =>
                {
                     StartProfiling(args);
                });
                // Windows Forms dialogs need a single-threaded apartment thread.
                t.SetApartmentState(ApartmentState.STA);
		        t.Start();
            }
            else
            {
                AddToProfilingSession(args);
            }
        }

        private DialogResult StartProfiling(LocalFile fileToProfile)
        {
            // The flag is only set inside the new thread, so two quick enqueues can both pass the
            // check in the event handler. This second check, taken with the flag under a lock,
            // makes one of those threads add its file to the open session and return early.
            lock (_profilingForm)
            {
                if (_currentlyProfiling)
                {
                    AddToProfilingSession(fileToProfile);
                    return DialogResult.None;
                }

                _currentlyProfiling = true;
            }
            try
            {
                _profilingForm.AddToSession(fileToProfile);
                // The minimised TopMost owner form brings the dialog to the front over other
                // applications. ShowDialog blocks until the user closes it.
                var dialogResult = _profilingForm.ShowDialog(new Form {TopMost = true, WindowState = FormWindowState.Minimized});
                // Resetting the flag here lets the next enqueued file open a new dialog, as it
                // does after an exception.
                _currentlyProfiling = false;
                return dialogResult;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error in profile form");
                _currentlyProfiling = false;
                return DialogResult.None;
            }
        }

        private void AddToProfilingSession(LocalFile fileToProfile)
        {
            _profilingForm.AddToSession(fileToProfile);
        }
    }
}
