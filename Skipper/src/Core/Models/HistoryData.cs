using System;
using System.Collections.Generic;
using Skipper.Connection.Model;
using Skipper.ViewModels;

namespace Skipper.Core.Models
{
    /// <summary>
    /// The points a history provider read for one binding, with the status of the last read.
    /// Changes between BeginUpdate and EndUpdate are announced once by Updated.
    /// </summary>
    public class HistoryData : ViewModelBase
    {
        private readonly List<HistoryPoint<object>> _points = new();
        private HistoryDataStatus _status;
        private string? _errorMessage;
        private bool _isUpdating;

        public HistoryData(BindingInfo binding, string providerName)
        {
            Binding = binding;
            ProviderName = providerName;
        }

        public BindingInfo Binding { get; }
        public string ProviderName { get; }

        public event EventHandler? Updated;

        public HistoryDataStatus Status { get => _status; set { _status = value; OnPropertyChanged(); } }

        public string? ErrorMessage { get => _errorMessage; private set { _errorMessage = value; OnPropertyChanged(); } }

        public int Count { get { lock (_points) return _points.Count; } }

        public IReadOnlyList<HistoryPoint<object>> Points { get { lock (_points) return _points.ToArray(); } }

        public void SetPoints(IEnumerable<HistoryPoint<object>> points)
        {
            lock (_points)
            {
                _points.Clear();
                _points.AddRange(points);
            }
        }

        public void BeginUpdate() => _isUpdating = true;

        /// <summary>
        /// Only the first EndUpdate after a BeginUpdate raises Updated.
        /// </summary>
        public void EndUpdate()
        {
            if (!_isUpdating)
                return;
            _isUpdating = false;
            Updated?.Invoke(this, EventArgs.Empty);
        }

        public void SetError(string message)
        {
            ErrorMessage = message;
            Status = HistoryDataStatus.Error;
        }

        public void ClearError() => ErrorMessage = null;
    }
}
