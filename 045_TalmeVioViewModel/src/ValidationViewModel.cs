/*
 * Holds one validation result: a severity State and a Message. State and Message raise change
 * notifications only when their values differ, and a State change also notifies IsValid.
 */
namespace TalmeVio.ViewModel
{
    public class ValidationViewModel : ViewModelBase
    {
        public enum States { None, Information, Warning, Error }

        private States _state;

        public void Clear()
        {
            State = States.None;
            Message = null;
            OnPropertyChanged(nameof(IsValid));
        }
        private string _message;

        public bool IsValid
        {
            // Information and Warning states count as not valid as well.
            get { return State == States.None; }
        }

        public States State
        {
            get { return _state; }
            set
            {
                if (value != State)
                {
                    _state = value;
                    OnPropertyChanged(nameof(State));
                    OnPropertyChanged(nameof(IsValid));
                }
            }
        }
        public string Message
        {
            get { return _message; }
            set
            {
                if (value != Message)
                {
                    _message = value;
                    OnPropertyChanged(nameof(Message));
                }
            }
        }
    }
}
