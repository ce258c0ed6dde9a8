// Stand-in for Steam through Steamworks.NET: the Steam client cannot run here. SteamAPI keeps the
// answers to requests queued until RunCallbacks delivers them, as Steam does.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    public static class SteamAPI
    {
        private static readonly List<Action> pending = new List<Action>();
        private static readonly List<object> registered = new List<object>();
        private static ulong lastCall;

        internal static AppId_t AppId;

        /// <summary>The stand-in client is running and started this app: no restart is needed.</summary>
        public static bool RestartAppIfNecessary(AppId_t unOwnAppID)
        {
            AppId = unOwnAppID;
            return false;
        }

        /// <summary>The player is signed in to the stand-in client as a local player.</summary>
        public static bool Init()
        {
            return true;
        }

        public static void Shutdown()
        {
            lock (pending)
            {
                pending.Clear();
                registered.Clear();
            }
        }

        /// <summary>Delivers the answers queued before this call; answers to requests made by the handlers wait for the next.</summary>
        public static void RunCallbacks()
        {
            Action[] due;
            lock (pending)
            {
                due = pending.ToArray();
                pending.Clear();
            }
            foreach (var deliver in due)
            {
                deliver();
            }
        }

        internal static void Register(object handler)
        {
            lock (pending)
            {
                registered.Add(handler);
            }
        }

        internal static SteamAPICall_t NewCall()
        {
            return new SteamAPICall_t(++lastCall);
        }

        /// <summary>Queues the answer to a call, for the CallResult set to that call.</summary>
        internal static SteamAPICall_t Answer<T>(SteamAPICall_t call, T result)
        {
            Queue(() =>
            {
                foreach (var callResult in Handlers<CallResult<T>>())
                {
                    callResult.Deliver(call, result);
                }
            });
            return call;
        }

        /// <summary>Queues a callback for every Callback of its type.</summary>
        internal static void Post<T>(T callback)
        {
            Queue(() =>
            {
                foreach (var handler in Handlers<Callback<T>>())
                {
                    handler.Deliver(callback);
                }
            });
        }

        private static void Queue(Action deliver)
        {
            lock (pending)
            {
                pending.Add(deliver);
            }
        }

        private static T[] Handlers<T>()
        {
            lock (pending)
            {
                return registered.OfType<T>().ToArray();
            }
        }
    }

    public sealed class CallResult<T>
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private APIDispatchDelegate func;
        private SteamAPICall_t call;

        public static CallResult<T> Create(APIDispatchDelegate func)
        {
            var callResult = new CallResult<T> { func = func };
            SteamAPI.Register(callResult);
            return callResult;
        }

        /// <summary>Waits for the answer to this call; an earlier call's answer is no longer wanted.</summary>
        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null)
            {
                this.func = func;
            }
            call = hAPICall;
        }

        internal void Deliver(SteamAPICall_t answered, T result)
        {
            if (call.m_SteamAPICall == answered.m_SteamAPICall)
            {
                call = default;
                func(result, false);
            }
        }
    }

    public sealed class Callback<T>
    {
        public delegate void DispatchDelegate(T param);

        private DispatchDelegate func;

        public static Callback<T> Create(DispatchDelegate func)
        {
            var callback = new Callback<T> { func = func };
            SteamAPI.Register(callback);
            return callback;
        }

        internal void Deliver(T result)
        {
            func(result);
        }
    }
}
