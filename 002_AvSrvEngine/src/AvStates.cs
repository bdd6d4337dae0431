/*
 * Records which state properties have been assigned. Each AvStates setter stores its value and
 * then calls OnAvStateChanged, which adds the property name to a set and raises PropertyChanged
 * with that name. VpnStateWasChanged later reports whether a name was ever assigned; names are
 * never removed.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AvSrvEngine
{

    public abstract class AvStatesChanges : INotifyPropertyChanged
    {
        private readonly HashSet<string> _changedStates = new HashSet<string>();

        public event PropertyChangedEventHandler PropertyChanged;

        public bool VpnStateWasChanged(string stateName)
        {
            return _changedStates.Contains(stateName);
        }

        /// <summary>
        /// CallerMemberName fills in the calling setter's name, such as "OptionsLoaded". Assigning
        /// the same value again still records the name and notifies.
        /// </summary>
        protected virtual void OnAvStateChanged([CallerMemberName]string callerMember = "")
        {
            _changedStates.Add(callerMember);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(callerMember));
        }
    }

    public class AvStates : AvStatesChanges
    {
		

		public bool StatusInitialize
		{
			get { return _statusInitialize; }
			set
			{
				_statusInitialize = value;
				OnAvStateChanged();
			}
		}
		public bool OptionsLoaded
		{
			get { return _optionsLoaded; }
			set
			{
				_optionsLoaded = value;
				OnAvStateChanged();
			}
		}

		private bool _statusInitialize = false;
		private bool _optionsLoaded = false;
	}
}
