/*
 * Runs toast registration at most once per coordinator and caches the result, success or failure,
 * for every later call. The lock makes concurrent callers wait for the first attempt and share its
 * result.
 */
namespace TorroRa.Core.Notifications;

public sealed class ToastRegistrationCoordinator
{
    private readonly IToastRegistrationAdapter _adapter;
    private readonly object _gate = new();
    private ToastRegistrationResult? _result;

    public ToastRegistrationCoordinator(IToastRegistrationAdapter adapter)
    {
        _adapter = adapter;
    }

    public ToastRegistrationResult EnsureRegistered()
    {
        lock (_gate)
        {
            // A cached failure is returned as is; no retry is made.
            if (_result is not null)
                return _result;

            if (!_adapter.IsSupported)
            {
                _result = ToastRegistrationResult.Unavailable("Windows toast platform is unsupported", _adapter.IdentityMode, _adapter.AppUserModelId);
                return _result;
            }

            try
            {
                // Packaged mode removes the classic registration before registering the packaged
                // activator. Classic mode sets the process app id, then the shortcut, then the COM
                // activator. A throw at any step skips the steps after it and caches Unavailable.
                if (_adapter.IdentityMode == ToastIdentityMode.Packaged)
                {
                    _adapter.RemoveClassicRegistration();
                    _adapter.RegisterPackagedActivator();
                }
                else
                {
                    _adapter.SetCurrentProcessAppId();
                    _adapter.EnsureStartMenuShortcut();
                    _adapter.RegisterComActivator();
                }

                _result = ToastRegistrationResult.Available(_adapter.IdentityMode, _adapter.AppUserModelId);
            }
            catch (Exception exception)
            {
                // A blank exception message falls back to the exception type name, so the reason
                // is never empty.
                var failureReason = string.IsNullOrWhiteSpace(exception.Message)
                    ? exception.GetType().Name
                    : exception.Message;
                _result = ToastRegistrationResult.Unavailable(failureReason, _adapter.IdentityMode, _adapter.AppUserModelId);
            }

            return _result;
        }
    }
}
