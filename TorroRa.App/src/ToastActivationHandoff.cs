/*
 * Keeps a secondary instance alive until a callback marks the activation handled or a timeout
 * passes. Serve registers one of two activators, depending on whether the app is packaged, then
 * runs the wait delegate and logs the outcome. Any exception becomes a false result.
 * WaitForActivation pumps messages while a 50 ms timer polls ShouldKeepWaiting. The timeout counts
 * from construction, not from the start of the wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace TorroRa.App;

/// <summary>
/// Keep a toast-launched secondary instance alive long enough to receive its activation callback.
/// </summary>
internal sealed class ToastActivationHandoff
{
	internal const string ToastActivatedArgument = "-ToastActivated";
	private const int PollIntervalMilliseconds = 50;
	internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

	private readonly TimeProvider _time;
	private readonly TimeSpan _timeout;
	private readonly DateTimeOffset _startedAt;
	/// <summary>
	/// Zero until MarkHandled stores 1; Volatile access lets a write from another thread reach the
	/// polling loop.
	/// </summary>
	private int _handled;

	public ToastActivationHandoff(TimeSpan timeout, TimeProvider? timeProvider = null)
	{
		_timeout = timeout;
		_time = timeProvider ?? TimeProvider.System;
		_startedAt = _time.GetUtcNow();
	}

	public bool IsHandled => Volatile.Read(ref _handled) != 0;

	public void MarkHandled() => Volatile.Write(ref _handled, 1);

	/// <summary>
	/// With a 10 s timeout, an unhandled check at 9.95 s returns true and one at 10 s returns
	/// false.
	/// </summary>
	internal bool ShouldKeepWaiting() => !IsHandled && _time.GetUtcNow() - _startedAt < _timeout;

	public static bool WasToastActivated(IEnumerable<string> arguments) => arguments.Contains(ToastActivatedArgument, StringComparer.Ordinal);

	internal static bool Serve(
		bool packaged,
		Action registerToolkitActivator,
		Action registerClassicActivator,
		Func<bool> waitForActivation,
		Action<string> log)
	{
		ArgumentNullException.ThrowIfNull(registerToolkitActivator);
		ArgumentNullException.ThrowIfNull(registerClassicActivator);
		ArgumentNullException.ThrowIfNull(waitForActivation);
		ArgumentNullException.ThrowIfNull(log);

		try
		{
			if (packaged)
			{
				registerToolkitActivator();
			}
			else
			{
				registerClassicActivator();
			}

			var handled = waitForActivation();
			log(handled
				? "notify: toast activation handled by a secondary instance"
				: "notify: toast activation timed out in a secondary instance");
			return handled;
		}
		catch (Exception ex)
		{
			// Failures in registration or waiting are reported as not handled.
			log("notify: toast activation handoff failed " + ex.Message);
			return false;
		}
	}

	public bool WaitForActivation()
	{
		// Skips the message loop when already handled or already timed out.
		if (!ShouldKeepWaiting())
		{
			return IsHandled;
		}

		// The Forms timer ticks on this thread, so Application.Run keeps pumping until the tick
		// calls ExitThread.
		using var context = new ApplicationContext();
		using var timer = new System.Windows.Forms.Timer { Interval = PollIntervalMilliseconds };
		timer.Tick += (_, _) =>
		{
			if (ShouldKeepWaiting())
			{
				return;
			}

			timer.Stop();
			context.ExitThread();
		};
		timer.Start();
		Application.Run(context);
		return IsHandled;
	}
}
