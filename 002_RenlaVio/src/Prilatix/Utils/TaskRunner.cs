/*
 * Runs one task at a time and cancels the previous one when a new one starts. RunSingle starts a
 * delegate on the thread pool with a fresh cancellation token, awaits it, returns its result and
 * rethrows cancellation. RunSingleTask adopts a task the caller has already created. Token swaps
 * happen under a lock on the current token source.
 */
using System;
using System.Threading;

namespace Prilatix.Utils
{
    public class TaskRunner<T>
    {

        CancellationTokenSource _cts;
        System.Threading.Tasks.Task<T> _task;
        public string Debug { get; set; }

        public TaskRunner()
        {
            _cts = new CancellationTokenSource();
        }

        /// <summary>
        /// Reading this cancels whatever holds the previous token and returns a new one, so each
        /// read invalidates all earlier tokens.
        /// </summary>
        public CancellationToken CancellationToken
        {
            get
            {
                lock (_cts)
                {
                    _cts.Cancel();
                    _cts = new CancellationTokenSource();
                    return _cts.Token;
                }
            }
        }

        private void Log(string msg, string guid)
        {
        }

        public async System.Threading.Tasks.Task<T> RunSingle(Func<T> action)
        {
            var id = Guid.NewGuid().ToString();
            StartTask(action);
            Log("started", id);
            T result = default(T);
            var finished = false;
            // The loop ends after one pass: either the await succeeds and sets finished, or the
            // cancellation is rethrown.
            while (!finished)
            {
                try
                {
                    result = await _task;
                    finished = true;
                }
                catch (OperationCanceledException ex)
                {
                    Log("canceled", id);
                    throw ex;
                }
            }
            Log("finished", id);
            return result;
        }

        public async System.Threading.Tasks.Task<T> RunSingleTask(System.Threading.Tasks.Task<T> action)
        {
            var id = Guid.NewGuid().ToString();
            StartTask(action);
            Log("started", id);
            T result = default(T);
            var finished = false;
            while (!finished)
            {
                try
                {
                    result = await _task;
                    finished = true;
                }
                catch (OperationCanceledException ex)
                {
                    Log("canceled", id);
                    throw ex;
                }
            }
            Log("finished", id);
            return result;
        }

        protected void StartTask(Func<T> action)
        {
            lock (_cts)
            {
                // The token given to Task.Run only prevents a delegate that has not started yet; a
                // delegate already running is not interrupted.
                if (_task != null && !_task.IsCompleted)
                {
                    CancelTask();
                }
                _cts.Cancel();
                _cts = new CancellationTokenSource();

                _task = System.Threading.Tasks.Task.Run(action, _cts.Token);
            }
        }

        protected void StartTask(System.Threading.Tasks.Task<T> action)
        {
            lock (_cts)
            {
                if (_task != null)
                {
                    var state = _task.IsCompleted;
                }
                // The supplied task is stored as it is and never linked to the token source, so
                // CancelTask does not stop it.
                _task = action;
                var res = _task.Status;
            }
        }

        public void CancelTask()
        {
            lock (_cts)
            {
                _cts.Cancel();
            }
        }
    }
}
