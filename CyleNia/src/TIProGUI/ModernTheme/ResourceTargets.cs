using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>
    /// The resource dictionaries a theme service writes to, each held weakly together with
    /// the dispatcher of the thread it was registered on, so every write happens on that
    /// thread. A dictionary drops out once it is collected or a write to it fails.
    /// </summary>
    internal sealed class ResourceTargets
    {
        private readonly string _owner;
        /// <summary>
        /// Every access to the list happens under a lock on the list itself, because windows
        /// register from many UI threads.
        /// </summary>
        private readonly List<Target> _targets = new List<Target>();

        /// <summary>The owner's name, which starts every complaint.</summary>
        public ResourceTargets(string owner)
        {
            _owner = owner;
        }

        /// <summary>How many live dictionaries are registered.</summary>
        public int Count
        {
            get
            {
                lock (_targets)
                {
                    Prune();
                    return _targets.Count;
                }
            }
        }

        /// <summary>
        /// Registers a dictionary under the dispatcher of the calling thread.
        /// </summary>
        public void Add(ResourceDictionary resources)
        {
            var target = new Target
            {
                Resources = new WeakReference<ResourceDictionary>(resources),
                Dispatcher = Dispatcher.CurrentDispatcher,
                RegisteredFrom = Caller(),
            };
            lock (_targets)
            {
                Prune();
                _targets.Add(target);
            }
        }

        /// <summary>Removes the dictionary, along with any that have been collected.</summary>
        public void Remove(ResourceDictionary resources)
        {
            lock (_targets)
            {
                // Collected entries are removed in the same pass. Registering one dictionary twice
                // gives two entries, and both are removed.
                _targets.RemoveAll(t => !t.Resources.TryGetTarget(out var live) || ReferenceEquals(live, resources));
            }
        }

        /// <summary>Whether the dictionary is still registered.</summary>
        public bool Contains(ResourceDictionary resources)
        {
            lock (_targets)
            {
                Prune();
                foreach (var target in _targets)
                {
                    if (target.Resources.TryGetTarget(out var live) && ReferenceEquals(live, resources))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Applies a change to every dictionary, each on the thread it was registered from:
        /// directly when that is the current thread, otherwise posted to its dispatcher.
        /// A dictionary whose dispatcher is gone or whose write fails is dropped.
        /// </summary>
        public void ForEach(Action<ResourceDictionary> apply, Action<string, Exception> complain)
        {
            Target[] dispatchers;
            lock (_targets)
            {
                Prune();
                // The list is copied under the lock, then the writes run outside it, so a write
                // that posts back or that Drops does not deadlock on the lock.
                dispatchers = _targets.ToArray();
            }
            foreach (var target in dispatchers)
            {
                if (!target.Resources.TryGetTarget(out var resources)) continue;
                var dispatcher = target.Dispatcher;
                if (dispatcher == null || dispatcher.HasShutdownStarted)
                {
                    Drop(target);
                    continue;
                }
                // On the owning thread the write happens at once; other threads only have it
                // queued, so ForEach returns before those writes are done.
                if (dispatcher.CheckAccess())
                {
                    Write(target, resources, apply, complain);
                }
                else
                {
                    try
                    {
                        dispatcher.BeginInvoke(new Action(() => Write(target, resources, apply, complain)));
                    }
                    catch (Exception e)
                    {
                        // The invocation could not be posted.
                        Fail(target, e, complain);
                    }
                }
            }
        }

        private void Write(Target target, ResourceDictionary resources, Action<ResourceDictionary> apply,
            Action<string, Exception> complain)
        {
            try
            {
                apply(resources);
            }
            catch (Exception e)
            {
                Fail(target, e, complain);
            }
        }

        /// <summary>
        /// Fail can run on any dispatcher thread, so Drop takes the lock on its own.
        /// </summary>
        private void Fail(Target target, Exception e, Action<string, Exception> complain)
        {
            Drop(target);
            var place = target.Dispatcher == null || target.Dispatcher.Thread == null
                ? "an unknown thread"
                : "thread " + target.Dispatcher.Thread.ManagedThreadId +
                  (string.IsNullOrEmpty(target.Dispatcher.Thread.Name)
                      ? ""
                      : " (" + target.Dispatcher.Thread.Name + ")");
            try
            {
                // The complainer's own exceptions are swallowed so that one bad logger does not
                // stop the rest of the ForEach loop.
                complain?.Invoke(_owner + ": a window's dictionary could not be changed and is left out from now on; " +
                    "it was registered on " + place + " from " + target.RegisteredFrom, e);
            }
            catch (Exception)
            {
                // A complaint that cannot be delivered is ignored.
            }
        }

        private void Drop(Target target)
        {
            lock (_targets)
            {
                _targets.Remove(target);
            }
        }

        private void Prune()
        {
            _targets.RemoveAll(t => !t.Resources.TryGetTarget(out _));
        }

        /// <summary>
        /// Where the registration was made from: up to four frames of the calling stack,
        /// skipping the theme services' own frames, for the complaint.
        /// </summary>
        private static string Caller()
        {
            try
            {
                // Skipping two frames leaves out Caller itself and ResourceTargets.Add.
                var frames = new System.Diagnostics.StackTrace(2, false).GetFrames();
                if (frames == null) return "(no stack)";
                var names = new List<string>();
                foreach (var frame in frames)
                {
                    var method = frame.GetMethod();
                    if (method?.DeclaringType == null) continue;
                    var type = method.DeclaringType.FullName ?? method.DeclaringType.Name;
                    // Frames from a Modern…Service type in this namespace are skipped, so the name
                    // shown is the window that registered, not the theme service.
                    if (type.StartsWith("CyleNia.TIProGUI.ModernTheme.Modern", StringComparison.Ordinal) &&
                        type.EndsWith("Service", StringComparison.Ordinal))
                        continue;
                    names.Add(method.DeclaringType.Name + "." + method.Name);
                    if (names.Count == 4) break;
                }
                return names.Count == 0 ? "(no stack)" : string.Join(" < ", names);
            }
            catch (Exception)
            {
                return "(no stack)";
            }
        }

        private sealed class Target
        {
            public WeakReference<ResourceDictionary> Resources;
            public Dispatcher Dispatcher;
            public string RegisteredFrom;
        }
    }
}
