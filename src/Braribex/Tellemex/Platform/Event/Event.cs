using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Event
{
    /// <summary>An event.</summary>
    internal abstract class Event
    {
        /// <summary>Gets the category.</summary>
        /// <value>The category.</value>
        public string Category { get; } = "unknown_category";

        /// <summary>Initializes a new instance of the <see cref="Event"/> class.</summary>
        /// <param name="category">The category to get event.</param>
        protected Event(string category)
        {
            // A null or blank category keeps "unknown_category".
            if (!string.IsNullOrWhiteSpace(category))
            {
                Category = category;
            }
        }

        /// <summary>Returns the keys of all parameters.</summary>
        /// <returns>The keys of all parameters.</returns>
        public ICollection<string> AllKeys()
        {
            // This and the wrappers below catch and log any exception from the subclass hook, so
            // callers never see one. Each then falls back to a neutral value.
            ICollection<string> result = null;

            try
            {
                result = OnAllKeys();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(Event)).Error(e.ToString());
            }

            // A null result and a thrown exception both become an empty list.
            return result ?? new List<string>();
        }

        /// <summary>Commits the event and sends the event in blocking mode.</summary>
        /// <returns>Returns true if success; false otherwise.</returns>
        public bool Commit()
        {
            // Unlike the other public members, this does not catch, so exceptions from OnCommit
            // reach the caller.
            return OnCommit();
        }

        /// <summary>Commits the event and sends the event in background.</summary>
        /// <returns>The asynchronous task.</returns>
        public Task CommitInBackground()
        {
            // Runs Commit on the thread pool and discards its bool result. An exception from
            // OnCommit ends up in the returned task. The task is already started, so calling Start
            // on it again throws InvalidOperationException.
            var task = new Task(() => { Commit(); });

            task.Start();

            return task;
        }

        /// <summary>Queries if event has the specific key.</summary>
        /// <param name="key">The key.</param>
        /// <returns>true if has the specific key; false if not.</returns>
        public bool HasKey(string key)
        {
            // A failing hook reads as "key absent".
            var hasKey = false;

            try
            {
                hasKey = OnHasKey(key);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(Event)).Error(e.ToString());
            }

            return hasKey;
        }

        /// <summary>Queries if the key is reserved by system.</summary>
        /// <param name="key">The key.</param>
        /// <returns>true if it is the reserved key; false if not.</returns>
        public bool IsReservedKey(string key)
        {
            // A failing hook reads as "not reserved".
            var isReservedKey = false;

            try
            {
                isReservedKey = OnIsReservedKey(key);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(Event)).Error(e.ToString());
            }

            return isReservedKey;
        }

        /// <summary>Inserts a key-value pair of bool into the event.</summary>
        /// <param name="key">The key to use.</param>
        /// <param name="value">The value to store.</param>
        /// <returns>The instance of this event.</returns>
        public Event Put(string key, bool value)
        {
            // On an exception the same instance is returned, so a fluent chain continues even
            // though the value may not have been stored. This holds for every Put overload.
            Event result = this;

            try
            {
                // The event the chain continues with is whatever the hook returns.
                result = OnPutBool(key, value);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(Event)).Error(e.ToString());
            }

            return result;
        }

        /// <summary>Inserts a key-value pair of double into the event.</summary>
        /// <param name="key">The key to use.</param>
        /// <param name="value">The value to store.</param>
        /// <returns>The instance of this event.</returns>
        public Event Put(string key, double value)
        {
            Event result = this;

            try
            {
                result = OnPutDouble(key, value);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(Event)).Error(e.ToString());
            }

            return result;
        }

        /// <summary>Inserts a key-value pair of float into the event.</summary>
        /// <param name="key">The key to use.</param>
        /// <param name="value">The value to store.</param>
        /// <returns>The instance of this event.</returns>
        public Event Put(string key, float value)
        {
            Event result = this;

            try
            {
                result = OnPutFloat(key, value);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(Event)).Error(e.ToString());
            }

            return result;
        }

        /// <summary>Inserts a key-value pair of integer into the event.</summary>
        /// <param name="key">The key to use.</param>
        /// <param name="value">The value to store.</param>
        /// <returns>The instance of this event.</returns>
        public Event Put(string key, int value)
        {
            Event result = this;

            try
            {
                result = OnPutInt(key, value);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(Event)).Error(e.ToString());
            }

            return result;
        }

        /// <summary>Inserts a key-value pair of long into the event.</summary>
        /// <param name="key">The key to use.</param>
        /// <param name="value">The value to store.</param>
        /// <returns>The instance of this event.</returns>
        public Event Put(string key, long value)
        {
            Event result = this;

            try
            {
                result = OnPutLong(key, value);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(Event)).Error(e.ToString());
            }

            return result;
        }

        /// <summary>Inserts a key-value pair of string into the event.</summary>
        /// <param name="key">The key to use.</param>
        /// <param name="value">The value to store.</param>
        /// <returns>The instance of this event.</returns>
        public Event Put(string key, string value)
        {
            Event result = this;

            try
            {
                result = OnPutString(key, value);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(Event)).Error(e.ToString());
            }

            return result;
        }

        /// <summary>Override to returns the keys of all parameters.</summary>
        /// <returns>The keys of all parameters.</returns>
        protected abstract ICollection<string> OnAllKeys();

        /// <summary>Override to queries if event has the specific key.</summary>
        /// <param name="key">The key.</param>
        /// <returns>true if has the specific key; false if not.</returns>
        protected abstract bool OnHasKey(string key);

        /// <summary>Override to queries if the key is reserved by system.</summary>
        /// <param name="key">The key.</param>
        /// <returns>true if it is the reserved key; false if not.</returns>
        protected abstract bool OnIsReservedKey(string key);

        /// <summary>Override to inserts a key-value pair of bool into the event.</summary>
        /// <param name="key">The key to use.</param>
        /// <param name="value">The value to store.</param>
        /// <returns>The instance of this event.</returns>
        protected abstract Event OnPutBool(string key, bool value);

        /// <summary>Override to inserts a key-value pair of double into the event.</summary>
        /// <param name="key">The key to use.</param>
        /// <param name="value">The value to store.</param>
        /// <returns>The instance of this event.</returns>
        protected abstract Event OnPutDouble(string key, double value);

        /// <summary>Override to inserts a key-value pair of float into the event.</summary>
        /// <param name="key">The key to use.</param>
        /// <param name="value">The value to store.</param>
        /// <returns>The instance of this event.</returns>
        protected abstract Event OnPutFloat(string key, float value);

        /// <summary>Override to inserts a key-value pair of integer into the event.</summary>
        /// <param name="key">The key to use.</param>
        /// <param name="value">The value to store.</param>
        /// <returns>The instance of this event.</returns>
        protected abstract Event OnPutInt(string key, int value);

        /// <summary>Override to inserts a key-value pair of long into the event.</summary>
        /// <param name="key">The key to use.</param>
        /// <param name="value">The value to store.</param>
        /// <returns>The instance of this event.</returns>
        protected abstract Event OnPutLong(string key, long value);

        /// <summary>Override to inserts a key-value pair of string into the event.</summary>
        /// <param name="key">The key to use.</param>
        /// <param name="value">The value to store.</param>
        /// <returns>The instance of this event.</returns>
        protected abstract Event OnPutString(string key, string value);

        /// <summary>Override to commits the event and sends the event in blocking mode.</summary>
        /// <returns>Returns true if success; false otherwise.</returns>
        protected abstract bool OnCommit();
    }
}
