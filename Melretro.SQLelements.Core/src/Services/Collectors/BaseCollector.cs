/*
 * Base for collectors. Run resets and starts a stopwatch, calls the subclass's RunInternal, and
 * then in a finally block stops timing, increments the execution count and logs the duration, so
 * every call counts as an execution even when RunInternal throws. Exceptions that escape
 * RunInternal, and those that subclasses report through AddException, go into a lazily created
 * list guarded by a Monitor lock; HasException and GetExceptions read it under the same lock.
 * IsDataValid combines the two: data is valid only after at least one run with no exception
 * recorded. The logging helpers prefix each message with the class and instance name.
 */
using Melretro.SQLelements.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using TracerX;

namespace Melretro.SQLelements.Core.Services.Collectors
{
    abstract class BaseCollector : ICollector
    {
        private static TracerX.Logger _logX = TracerX.Logger.GetLogger("BaseCollector");
        private Stopwatch _stopwatch = new Stopwatch();
        private string _className;
        private int _executionCount = 0;
        private List<Exception> _exceptions;
        private object _lockExceptions = new object();

        protected abstract void RunInternal();

        protected CollectorState State { get; private set; }

        public string InstanceName { get; private set; }

        private BaseCollector(){}

        /// <summary>
        /// InstanceName prefers ConnectionInfo.InstanceName and falls back to the connection's data
        /// source. It stays empty when state is null or has neither.
        /// </summary>
        protected BaseCollector(CollectorState state) : this()
        {
            State = state;
            InstanceName = string.Empty;

            if(state != null)
            {
                if(state.ConnectionInfo != null)
                    InstanceName = state.ConnectionInfo.InstanceName;
                else if(state.Connection != null)
                    InstanceName = state.Connection.GetDataSource();
            }
        }

        public bool HasException
        {
            get
            {
                var lockTaken = false;
                bool _hasException = false;

              
                try
                {
                    // Enter with a ref flag lets the finally block call Exit only when the lock
                    // was actually acquired.
                    System.Threading.Monitor.Enter(_lockExceptions, ref lockTaken);
                   
                     _hasException = (_exceptions != null && _exceptions.Count > 0);
                    
                }
                finally
                {
                    if(lockTaken)
                    {
                        System.Threading.Monitor.Exit(_lockExceptions);
                    }
                }
               
                return _hasException;
            }
        }

        /// <summary>
        /// Reads the stopwatch directly. During a run it gives the time elapsed so far, and after a
        /// run it gives the length of the last run; it restarts from zero at the next Run.
        /// </summary>
        protected long LastExecutionDuration
        {
            get
            {
                if(_stopwatch.ElapsedMilliseconds <= 0)
                    return 0;

                return _stopwatch.ElapsedMilliseconds;
            }
        }

        public int ExecutionCount { get { return _executionCount; } }

        /// <summary>
        /// No member clears the exception list, so once any exception is recorded this stays false
        /// for the life of the object.
        /// </summary>
        public bool IsDataValid { get { return ExecutionCount > 0 && !HasException; } }

        public string ClassName
        {
            get
            {
                if (_className != null)
                    return _className;

                try
                {
					// Computed once and cached; the runtime type gives the subclass's name, not
					// BaseCollector.
					_className = this.GetType().Name;
                }
                catch (Exception)
                {
                }

                return _className;
            }
        }

        public void Run()
        {
            using (_logX.DebugCall(string.Format("{0}({1}).Run", this.ClassName, InstanceName)))
            {
                _stopwatch.Reset();
                _stopwatch.Start();
                try
                {
                    RunInternal();
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(_logX, this.ClassName+".Run(object state) Exception ", ex);
                    // The exception is recorded and not rethrown, so callers of Run see the
                    // failure only through HasException and GetExceptions.
                    AddException(ex);
                    _logX.InfoFormat("{0}.Run killed collector ({1})!", this.ClassName, ex.Message);
                }
                finally
                {
                    _stopwatch.Stop();
                    _executionCount++;
                    LogDebug(string.Format("Duration: {0} ", _stopwatch.Elapsed));
                }
            }
        }
 
        protected virtual void HandleError(string msg, Exception ex)
        {
            ExceptionLogger.Log(_logX, string.Format("{0}({1}) - {2}", this.ClassName, InstanceName, msg), ex);
        }

        protected virtual void LogInfo(string msg)
        {
            _logX.InfoFormat("{0}({1}) - {2}", this.ClassName, InstanceName, msg);
        }

        protected virtual void LogDebug(string msg)
        {
            _logX.DebugFormat("{0}({1}) - {2}", this.ClassName, InstanceName, msg);
        }
        
        protected void AddException(string msg)
        {
            AddException(msg, null);
        }

        protected void AddException(string msg, Exception e)
        {
            try
            {
                // Throwing and catching gives the new exception a stack trace before it is stored;
                // e, when given, becomes its InnerException.
                throw new Exception(msg, e);
            }
            catch (Exception ex)
            {
                 AddException(ex);
            }
        }

        protected void AddException(Exception ex)
        {
            var lockTaken = false;

            try
            {
                System.Threading.Monitor.Enter(_lockExceptions, ref lockTaken);

                if (_exceptions == null)
                    _exceptions = new System.Collections.Generic.List<Exception>();

                _exceptions.Add(ex);
            }
            finally
            {
                if (lockTaken)
                {
                    System.Threading.Monitor.Exit(_lockExceptions);
                }
            }
        }

        public IEnumerable<Exception> GetExceptions()
        {
            var lockTaken = false;


            IEnumerable<Exception> _result;

            try
            {
                System.Threading.Monitor.Enter(_lockExceptions, ref lockTaken);

                // Null when nothing has ever been added. Otherwise it is a read-only wrapper over
                // the live list, not a copy, so exceptions added later show up through it.
                _result = _exceptions == null
                    ? null : new System.Collections.ObjectModel.ReadOnlyCollection<Exception>(_exceptions);
            }
            finally
            {
                if (lockTaken)
                {
                    System.Threading.Monitor.Exit(_lockExceptions);
                }
            }

            return _result;
        }
    }
}
