/*
 * Adapts a long-running action to a Windows service. Start calls the supplied factory and keeps
 * the disposable it returns. Stop disposes that disposable and clears the field, so a later Start
 * runs the factory again.
 */
using DasMulli.Win32.ServiceUtils;
using System;

namespace Rebex.BuruSftp
{
    public class BuruService : IWin32Service
    {
        private IDisposable? _runningAction;
        private readonly Func<IDisposable?> _runnerFunc;

        public BuruService(Func<IDisposable?> runnerFunc)
        {
            _runnerFunc = runnerFunc ?? throw new ArgumentNullException(nameof(runnerFunc));
        }

        [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(_runningAction))]
        public void Start(string[] startupArguments, ServiceStoppedCallback serviceStoppedCallback)
        {
            // A second Start while an action is still held is ignored.
            if (_runningAction != null)
                return;

            _runningAction = _runnerFunc();
            if (_runningAction == null)
                throw new InvalidOperationException("We expect long-running action.");
        }

        public void Stop()
        {
            _runningAction?.Dispose();
            _runningAction = null;
        }

        public string ServiceName => "RebexBuruSftp";
    }
}
