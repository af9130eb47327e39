/*
 * Keeps MinionStatus current by checking the agent every two seconds. StartPollingAsync runs one
 * poll at once and hands that task to a background loop, which awaits it and then alternates a
 * cancellable delay with another poll. StopPollingAsync cancels the delay and waits for the loop
 * to end. IsPolling stays true from a start until its matching stop has finished. Each poll sets
 * the status, and PropertyChanged fires only when the value differs.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.SystemsManagement.MinionConfigurator
{
    /// <summary>
    /// Polls the agent's status on the caller's context, so the model's change events reach their
    /// handlers on the thread that started polling.
    /// </summary>
    public class MinionStatusPollingManager : INotifyPropertyChanged
    {
        private static readonly TimeSpan PollingInterval = TimeSpan.FromSeconds(2);

        private readonly MasterConfigurationModel _masterConfigModel;
        private readonly MinionDataModel _minionData;
        private MinionStatus _minionStatus = MinionStatus.Unknown;
        /// <summary>
        /// A new source is made on each start. Only the delay between polls watches its token, so a
        /// poll that is already running finishes before the loop ends.
        /// </summary>
        private CancellationTokenSource _pollingCancellation;
        private Task _pollingTask;

        public MinionStatusPollingManager(MasterConfigurationModel masterConfigModel, MinionDataModel minionData)
        {
            _masterConfigModel = masterConfigModel;
            _minionData = minionData;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsPolling => _pollingTask != null;

        public MinionStatus MinionStatus
        {
            get { return _minionStatus; }
            private set
            {
                // Setting the same value again raises nothing, so a first poll that gives Unknown,
                // the starting value, raises no event.
                if (_minionStatus != value)
                {
                    _minionStatus = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MinionStatus)));
                }
            }
        }

        /// <summary>
        /// Polls once at once, so the status is current when this returns, then keeps polling
        /// until StopPollingAsync.
        /// </summary>
        public Task StartPollingAsync()
        {
            // A second start, made while polling or while a stop is still awaiting the loop,
            // returns at once without polling.
            if (IsPolling)
            {
                return Task.CompletedTask;
            }
            _pollingCancellation = new CancellationTokenSource();
            Task firstPoll = PollAsync();
            _pollingTask = PollRepeatedlyAsync(firstPoll, _pollingCancellation.Token);
            return firstPoll;
        }

        /// <summary>
        /// Returns once the polling loop has ended.
        /// </summary>
        public async Task StopPollingAsync()
        {
            if (!IsPolling)
            {
                return;
            }
            _pollingCancellation.Cancel();
            await _pollingTask;
            _pollingTask = null;
        }

        private async Task PollRepeatedlyAsync(Task firstPoll, CancellationToken cancellationToken)
        {
            try
            {
                await firstPoll;
                while (true)
                {
                    await Task.Delay(PollingInterval, cancellationToken);
                    await PollAsync();
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private async Task PollAsync()
        {
            // The checks run in this order, and the first one that fails decides the status. For
            // example, an enabled agent with a live connection but no accepted master key gives
            // NotApproved, and a configuration that cannot be read gives Unknown whatever the
            // connection.
            if (!await _masterConfigModel.RefreshMasterInfoAsync())
            {
                MinionStatus = MinionStatus.Unknown;
            }
            else if (!_masterConfigModel.IsMinionEnabled)
            {
                MinionStatus = MinionStatus.Disabled;
            }
            else if (!_minionData.IsConnectedToMaster)
            {
                MinionStatus = MinionStatus.Disconnected;
            }
            else if (!_masterConfigModel.IsMasterKeyAccepted)
            {
                MinionStatus = MinionStatus.NotApproved;
            }
            else
            {
                MinionStatus = MinionStatus.Connected;
            }
        }
    }
}
