/*
 * Base for MVVM Light view models that adds incoming parameters, a busy/enabled view state and a
 * dialog-close result. Assigning Parameters calls the subclass hook ParametersLoaded; setting
 * IsBusy also sets ViewEnabled to its inverse; CloseView sets ResultValue and then DialogResult,
 * each raising a change notification.
 */
using GalaSoft.MvvmLight;

namespace BCG.WPF.ViewModels.Base {
    public abstract class VMBase : ViewModelBase {
        #region Implementación

        private bool _viewEnabled = true;
        private object _resultValue = null;
        
        /// <summary>
        /// Runs every time Parameters is assigned, even with null or the same array, so
        /// implementations must handle those.
        /// </summary>
        public abstract void ParametersLoaded();
        
        #endregion
        
        #region Propiedades

        #region Parámetros

        private object[] _parameters;
        public object[] Parameters {
            get { return _parameters; }
            set {
                _parameters = value;
                // The hook runs after the field is stored, so it can read the new value; no change
                // notification is raised for Parameters.
                ParametersLoaded();
            }
        }
        #endregion

        #region Estado

        #region IsBusy
        private bool _isBusy;

        /// <summary>
        /// Cuando el viewmodel es busy, la vista debe bloquearse hasta que el 
        /// viewmodel deje de ser busy.
        /// </summary>
        public bool IsBusy {
            get { return _isBusy; }
            set {
                _isBusy = value;
                RaisePropertyChanged(() => IsBusy);
                // For example, IsBusy = true gives ViewEnabled = false, but ViewEnabled can still
                // be set on its own afterwards.
                ViewEnabled = !IsBusy;
            }
        }
        #endregion

        #region ViewEnabled

        /// <summary>
        /// Establece si la vista debe ser interactiva o no.
        /// </summary>
        public bool ViewEnabled {
            get { return _viewEnabled; }
            set {
                _viewEnabled = value;
                RaisePropertyChanged(() => ViewEnabled);
            }
        }
        #endregion

        #endregion
        #endregion

        #region Diálogos
        private bool? _dialogResult;
        public bool? DialogResult
        {
            get { return _dialogResult; }
            private set
            {
                _dialogResult = value;
                RaisePropertyChanged(() => DialogResult);
            }
        }

        public object ResultValue
        {
            get { return _resultValue; }
            private set
            {
                _resultValue = value;
                RaisePropertyChanged(() => ResultValue);
            }
        }

        public void CloseView(bool resultadoDialogo = false, object valorResultado = null)
        {
            // ResultValue is set first, so anything reacting to the DialogResult change already
            // sees the returned value.
            ResultValue = valorResultado;
            DialogResult = resultadoDialogo;
        }
        #endregion
    }
}
