/*
 * Holds the state a console window binds to: generator on, off and busy flags, AEC chamber and
 * workstation toggles, preparation and exposure indicators, a message line, the exposure values as
 * text, the density level, the focal spot and the error condition. Each property stores into its
 * own backing field through SetProperty, which raises PropertyChanged only when the value really
 * changes, so bindings refresh once per change. Nothing here keeps paired flags such as
 * IsGeneratorOn and IsGeneratorOff opposite, so whoever sets one must set the other.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GarlaVel
{
    /// <summary>
    /// What the console shows, bound by MainWindow.xaml
    /// </summary>
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Null until a binding subscribes; SetProperty checks for that before raising it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private bool isGeneratorOn;
        private bool isGeneratorOff;
        private bool isGeneratorBusy;
        private bool isAecControlEnabled;
        private bool isAecChamberLeftEnabled;
        private bool isAecChamberCenterEnabled;
        private bool isAecChamberRightEnabled;
        private bool isWsWall;
        private bool isWsTable;
        private bool isWsTableTop;
        private bool prepOnSignalFlashing;
        private bool prepOnSignal;
        private bool xrayOnSignal;
        private string consoleMessage;
        /// <summary>
        /// The exposure values are strings, so they hold whatever text the caller formats, and
        /// assigning equal text raises no event.
        /// </summary>
        private string kvp;
        private string mas;
        private string ma;
        private int aecDensityLevel;
        private FocalSpot selectedFocalSpot;
        private GeneratorErrorResetType generatorErrorCondition;

        public bool IsGeneratorOn { get => isGeneratorOn; set => SetProperty(ref isGeneratorOn, value); }
        public bool IsGeneratorOff { get => isGeneratorOff; set => SetProperty(ref isGeneratorOff, value); }
        public bool IsGeneratorBusy { get => isGeneratorBusy; set => SetProperty(ref isGeneratorBusy, value); }
        public bool IsAecControlEnabled { get => isAecControlEnabled; set => SetProperty(ref isAecControlEnabled, value); }
        public bool IsAecChamberLeftEnabled { get => isAecChamberLeftEnabled; set => SetProperty(ref isAecChamberLeftEnabled, value); }
        public bool IsAecChamberCenterEnabled { get => isAecChamberCenterEnabled; set => SetProperty(ref isAecChamberCenterEnabled, value); }
        public bool IsAecChamberRightEnabled { get => isAecChamberRightEnabled; set => SetProperty(ref isAecChamberRightEnabled, value); }
        public bool IsWsWall { get => isWsWall; set => SetProperty(ref isWsWall, value); }
        public bool IsWsTable { get => isWsTable; set => SetProperty(ref isWsTable, value); }
        public bool IsWsTableTop { get => isWsTableTop; set => SetProperty(ref isWsTableTop, value); }
        public bool PrepOnSignalFlashing { get => prepOnSignalFlashing; set => SetProperty(ref prepOnSignalFlashing, value); }
        public bool PrepOnSignal { get => prepOnSignal; set => SetProperty(ref prepOnSignal, value); }
        public bool XrayOnSignal { get => xrayOnSignal; set => SetProperty(ref xrayOnSignal, value); }
        public string ConsoleMessage { get => consoleMessage; set => SetProperty(ref consoleMessage, value); }
        public string Kvp { get => kvp; set => SetProperty(ref kvp, value); }
        public string Mas { get => mas; set => SetProperty(ref mas, value); }
        public string Ma { get => ma; set => SetProperty(ref ma, value); }
        public int AecDensityLevel { get => aecDensityLevel; set => SetProperty(ref aecDensityLevel, value); }
        public FocalSpot SelectedFocalSpot { get => selectedFocalSpot; set => SetProperty(ref selectedFocalSpot, value); }
        public GeneratorErrorResetType GeneratorErrorCondition { get => generatorErrorCondition; set => SetProperty(ref generatorErrorCondition, value); }

        /// <summary>
        /// CallerMemberName fills propertyName with the calling setter's name, so each property
        /// reports itself without a literal; a call from anywhere else would have to pass the name
        /// explicitly.
        /// </summary>
        private void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // The default comparer uses value equality for strings, ints and enums; for example,
            // setting AecDensityLevel from 2 to 2 leaves the field untouched and fires nothing.
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
