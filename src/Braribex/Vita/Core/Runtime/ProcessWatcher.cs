namespace Braribex.Vita.Core.Runtime
{
    /// <summary>
    /// Watches starts and stops of processes with a target name.
    /// </summary>
    public abstract class ProcessWatcher
    {
        private string _targetProcessName;

        public ProcessWatcher SetTargetProcessName(string name)
        {
            _targetProcessName = name;
            return this;
        }

        public string GetTargetProcessName()
        {
            return _targetProcessName;
        }
    }
}
