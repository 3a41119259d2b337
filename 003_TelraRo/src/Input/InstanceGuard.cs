namespace Input
{
	using System;
	using System.Runtime.InteropServices;
	using System.Security.AccessControl;
	using System.Security.Principal;
	using System.Threading;
	using global::App.Strings;
	using TelraRo.App.Overlay;

	/// <summary>
	/// Cross-process signal so a second launch can ask the running instance to surface its window. Uses a named
	/// <see cref="EventWaitHandle"/> rather than a window message so it works without a HWND.
	/// </summary>
	internal static class InstanceGuard
	{
		/// <summary>
		/// Creates the named event and runs <paramref name="onActivation"/> on a pool thread each time another process sets it.
		/// </summary>
		public static void ListenForActivation(Action onActivation)
		{
			try
			{
				using (WindowsIdentity id = WindowsIdentity.GetCurrent())
				{
					EventWaitHandleSecurity acl = new EventWaitHandleSecurity();
					// The current user's SID gets only Synchronize and Modify, which is what
					// opening the event and setting it from another launch needs.
					acl.AddAccessRule(new EventWaitHandleAccessRule(id.User!, EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify, AccessControlType.Allow));
					// Auto-reset, so each Set wakes the wait exactly once and a signal with no
					// waiter stays pending until the next one.
					_event = EventWaitHandleAcl.Create(false, EventResetMode.AutoReset, EventName, out _, acl);
					// Non-once registration keeps the wait armed for every later signal until
					// Release unregisters it.
					_wait = ThreadPool.RegisterWaitForSingleObject(_event, (s, _) =>
					{
						try
						{
							// Runs on a pool thread, so the callback must marshal to the UI thread
							// itself; exceptions are swallowed to keep the wait alive.
							onActivation();
						}
						catch
						{
						}
					}, null, Timeout.Infinite, false);
				}
			}
			catch (Exception ex)
			{
				Logger.WriteLog(StringTable.StringAt312() + ex.Message);
			}
		}

		/// <summary>
		/// True when the event of a running instance was opened and set.
		/// </summary>
		public static bool TrySignalExisting()
		{
			try
			{
				// False here means no instance is listening, and the caller is expected to carry
				// on as the first instance.
				if (!EventWaitHandle.TryOpenExisting(EventName, out EventWaitHandle? h))
				{
					return false;
				}

				using (h)
				{
					// Lets the running instance bring its window to the foreground.
					AllowSetForegroundWindow(unchecked((int) 0xFFFFFFFF));
					return h.Set();
				}
			}
			catch
			{
				return false;
			}
		}

		public static void Release()
		{
			// Unregister first so the callback cannot fire on a disposed event.
			_wait?.Unregister(null);
			_wait = null;
			_event?.Dispose();
			_event = null;
		}

		[DllImport("user32.dll")]
		private static extern bool AllowSetForegroundWindow(int processId);

		private const string EventName = "TelraRo.ShowWindow";
		private static EventWaitHandle? _event;
		private static RegisteredWaitHandle? _wait;
	}
}
