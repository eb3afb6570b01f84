/*
 * Tracks which modal screen is showing and whether it may be dismissed, as one shared process-wide
 * record, and announces each change. Callers get the single instance through Instance and call a
 * Show method or Dismiss. Each of these builds a fresh ModalState and hands it to SetState, which
 * stores it and then notifies ModalStateChanged subscribers.
 */
using System;

namespace QuadeLia.Services
{
    public sealed class AuthGateManager
    {
        private static readonly object SyncRoot = new object();
        private static AuthGateManager? _instance;

        public static AuthGateManager Instance
        {
            get
            {
                if (_instance is null)
                {
                    lock (SyncRoot)
                    {
                        // The second check inside the lock means that two threads that both passed
                        // the first check still create only one instance.
                        if (_instance is null)
                        {
                            _instance = new AuthGateManager();
                        }
                    }
                }

                return _instance;
            }
        }

        public enum ModalRoute
        {
            None,
            Onboarding,
            AuthGate,
            UpgradeMessage
        }

        public sealed class ModalState
        {
            public ModalRoute Route { get; }
            public bool IsDismissLocked { get; }

            public ModalState(ModalRoute route, bool isDismissLocked)
            {
                Route = route;
                IsDismissLocked = isDismissLocked;
            }
        }

        private ModalState _currentState = new ModalState(ModalRoute.None, false);

        private AuthGateManager()
        {
        }

        public event Action<ModalState>? ModalStateChanged;

        public ModalState CurrentState => _currentState;

        public bool IsModalVisible => _currentState.Route != ModalRoute.None;

        public void ShowOnboarding()
        {
            // Onboarding and the auth gate are dismiss-locked, but the upgrade message is not.
            SetState(new ModalState(ModalRoute.Onboarding, true));
        }

        public void ShowAuthGate()
        {
            SetState(new ModalState(ModalRoute.AuthGate, true));
        }

        public void ShowUpgradeMessage()
        {
            SetState(new ModalState(ModalRoute.UpgradeMessage, false));
        }

        public void Dismiss()
        {
            SetState(new ModalState(ModalRoute.None, false));
        }

        private void SetState(ModalState nextState)
        {
            // The state is stored before notifying, so handlers that read CurrentState see the new
            // value. Exceptions thrown by handlers are swallowed and never reach the caller.
            _currentState = nextState;
            try
            {
                ModalStateChanged?.Invoke(_currentState);
            }
            catch
            {
            }
        }
    }
}
