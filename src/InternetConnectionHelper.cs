/*
 * Tracks internet connectivity in static state. A timer started by the static constructor polls
 * the local adapter state every second. A change to connected starts a background ping loop
 * against a fixed host, and a change to disconnected clears ConnectedToTheInternet. Changes to
 * that flag raise InternetConnectionChanged. WebAction retries a caller's action with growing
 * pauses and triggers the same ping check between attempts.
 */
using System;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using IxneVia.Client.CommonUtils;
using System.Net;

namespace GarleTro
{
    public class InternetConnectionChangedEventArgs : EventArgs
    {
        public bool ConnecetedToTheInternet { get; set; }
    }

    public static class InternetConnectionHelper
    {
        public delegate void AsyncAction();
        /// <summary>
        /// Starts as true in the static constructor until a ping or the adapter poll says
        /// otherwise.
        /// </summary>
        private static bool m_ConnectedToTheInternet;
        private static Timer m_InternetConnectionCheckingTimer;
        public const string k_IxneviaDownloadUrl = @"www.vendor.example";

        /// <summary>
        /// Backs InternetConnectionAdapterIsConnected and starts false, so the first poll that
        /// reports a connected adapter triggers a ping check.
        /// </summary>
        public static bool m_InternetConnectionAdapterIsConnected;

        [DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int Description, int ReservedValue);
        /// <summary>
        /// Runs on first use of the class, so polling begins then.
        /// </summary>
        static InternetConnectionHelper()
        {
            m_ConnectedToTheInternet = true;
            StartInternetAdapterConnectionTimer();
        }

        public static void StartInternetAdapterConnectionTimer()
        {
            // The first poll runs after one second, then every second, on a thread-pool thread.
            m_InternetConnectionCheckingTimer = new Timer(obj => checkNetworkAdapterPoll(), null, 1000, 1000);
        }
        public static void StopInternetAdapterConnectionTimer()
        {
            // Pauses the existing timer; calling Start again creates a new timer.
            m_InternetConnectionCheckingTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public static event EventHandler<InternetConnectionChangedEventArgs> InternetConnectionChanged;

        private static void onInternetConnectionChanged(InternetConnectionChangedEventArgs i_Args)
        {
            if (InternetConnectionChanged != null)
            {
                // The sender is null because the class is static.
                InternetConnectionChanged(null, i_Args);
            }
        }

        public static bool ConnectedToTheInternet
        {
            get { return m_ConnectedToTheInternet; }
            set
            {
                // The event fires only on an actual change.
                if (m_ConnectedToTheInternet != value)
                {
                    m_ConnectedToTheInternet = value;

                    onInternetConnectionChanged(new InternetConnectionChangedEventArgs()
                    {
                        ConnecetedToTheInternet = m_ConnectedToTheInternet
                    });
                }
            }
        }

        /// <summary>
        /// Runs the action up to i_Retries times and stops at the first attempt that throws
        /// nothing. It returns whether the last attempt succeeded.
        /// </summary>
        public static bool WebAction(AsyncAction i_AsyncAction, int i_Retries, int i_RetryInterval)
        {
            // With i_Retries at zero or below, the loop never runs and true is returned without
            // invoking the action.
            bool actionSucceeded = true;

            for (int i = 0; i < i_Retries; i++)
            {
                try
                {
                    i_AsyncAction.Invoke();
                    actionSucceeded = true;
                    break;
                }
                catch (WebException)
                {
                    actionSucceeded = false;
                }
                catch (Exception)
                {
                    actionSucceeded = false;
                }

                // From the fourth failed attempt (i = 3) onward, retrying stops once connectivity
                // is marked lost.
                if (!ConnectedToTheInternet && i > 2)
                {
                    break;
                }

                CheckInternetConnectivityAsync();
                // Example: an interval of 1000 gives pauses of 0, 1000, 2000 and 3000 ms after the
                // first four failures.
                Thread.Sleep(i_RetryInterval * i);
            }

            return actionSucceeded;
        }
        public static bool CheckInternetConnectivityRetryRequest
        {
            get;
            set;
        }

        public static bool CheckingInternetConnectivityInProgress
        {
            get;
            set;
        }
        // one caller at a time checks and sets CheckingInternetConnectivityInProgress
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void CheckInternetConnectivityAsync()
        {
            // A call made while a check is running only sets the retry request, so the running
            // loop extends instead of a second one starting.
            if (!CheckingInternetConnectivityInProgress)
            {
                CheckingInternetConnectivityInProgress = true;
                // BeginInvoke runs the ping loop asynchronously, so this method returns at once.
                new AsyncAction(() =>
                {
                    int tries = 0;
                    // A round makes at most 11 pings, with pauses of 500, 1000 and so on up to
                    // 5500 ms after each failure. It stops at the first success.
                    while (tries <= 10)
                    {
                        if (PingTest(k_IxneviaDownloadUrl))
                        {
                            InternetConnectionHelper.ConnectedToTheInternet = true;
                            break;
                        }
                        else
                        {
                            InternetConnectionHelper.ConnectedToTheInternet = false;
                        }
                        tries++;
                        Thread.Sleep(500 * tries);
                        // One pending retry request resets the count once, giving a full extra
                        // round.
                        if (tries == 10 && CheckInternetConnectivityRetryRequest)
                        {
                            CheckInternetConnectivityRetryRequest = false;
                            tries = 0;
                        }
                    }
                    CheckingInternetConnectivityInProgress = false;

                }).BeginInvoke(null, null);
            }
            else
            {
                CheckInternetConnectivityRetryRequest = true;
            }
        }

        private static void checkNetworkAdapterPoll()
        {
            int Description;
            // Only the local adapter state is checked here; the Description output is ignored.
            InternetConnectionAdapterIsConnected = InternetGetConnectedState(out Description, 0);
        }

        public static bool InternetConnectionAdapterIsConnected
        {
            get { return m_InternetConnectionAdapterIsConnected; }
            set
            {
                if (m_InternetConnectionAdapterIsConnected != value)
                {
                    m_InternetConnectionAdapterIsConnected = value;

                    // Losing the adapter marks the internet lost directly, while regaining it
                    // starts a ping check.
                    if (!m_InternetConnectionAdapterIsConnected)
                    {
                        ConnectedToTheInternet = false;
                    }
                    else
                    {
                        CheckInternetConnectivityAsync();
                    }
                }
            }
        }

        public static bool PingTest(string i_Url)  
        { 
            System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping(); 
            try  
            { 
                // Each ping waits up to 30 seconds. A non-success status or any exception counts
                // as offline.
                if (ping.Send(i_Url, 30000).Status == System.Net.NetworkInformation.IPStatus.Success) 
                { 
                    return true; 
                }  
                return false; 
            } 
            catch (Exception)  
            { 
                return false; 
            }  
            finally
            {
                ping.Dispose();
            }
        }
    }
}
