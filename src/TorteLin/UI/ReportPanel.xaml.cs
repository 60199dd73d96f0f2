/*
 * Displays two parallel result tables, Main and Redundancy, each with a coloured status banner
 * above it. Each row holds a sequence number, a scaled frequency, a calibration code with its
 * phase, and three measured values. Callers on any thread pass raw arrays. Each method formats the
 * rows first, then uses a synchronous Dispatcher.Invoke to add to, edit or clear the observable
 * collections on the UI thread. All of these methods work on the private collection fields set by
 * RegisterCollection, while the grids are bound only once, in the constructor. A value converter
 * paints numbers outside a symmetric limit red.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace TorteLin.UI
{
    /// <summary>
    /// Converts a bound value to a brush. The value's text is parsed as a double in the current
    /// culture, and only numbers strictly outside ±Limit give red; null, non-numeric text and
    /// in-range numbers give white. With Limit 8, "-8.5" is red, while "8" and "abc" are white.
    /// </summary>
    public class RangeToBrushConverter : IValueConverter
    {
        public double Limit { get; set; } = 8;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return Brushes.White;

            if (double.TryParse(value.ToString(), out double number))
            {
                if (number < -Limit || number > Limit) // 기준값 (ex: ±8)
                    return Brushes.Red;
            }

            return Brushes.White;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only: a binding that tries to write back through this converter throws.
            throw new NotSupportedException();
        }
    }
    /// <summary>
    /// One table row. All values are stored preformatted as strings. Each setter raises
    /// PropertyChanged only when the text actually changes, so bound cells update in place when the
    /// update methods edit existing rows.
    /// </summary>
    public class ReportData : INotifyPropertyChanged
    {
        private string _num;
        private string _frequency;
        private string _calData;
        private string _calPhase;
        private string _measuredPath1;
        private string _measuredPath2;
        private string _measuredPath3;

        public string Num
        {
            get => _num;
            set
            {
                if (_num != value)
                {
                    _num = value;
                    OnPropertyChanged(nameof(Num));
                }
            }
        }

        public string Frequency
        {
            get => _frequency;
            set
            {
                if (_frequency != value)
                {
                    _frequency = value;
                    OnPropertyChanged(nameof(Frequency));
                }
            }
        }

        public string CalData
        {
            get => _calData;
            set
            {
                if (_calData != value)
                {
                    _calData = value;
                    OnPropertyChanged(nameof(CalData));
                }
            }
        }

        public string CalPhase
        {
            get => _calPhase;
            set
            {
                if (_calPhase != value)
                {
                    _calPhase = value;
                    OnPropertyChanged(nameof(CalPhase));
                }
            }
        }

        public string MeasuredPath1
        {
            get => _measuredPath1;
            set
            {
                if (_measuredPath1 != value)
                {
                    _measuredPath1 = value;
                    OnPropertyChanged(nameof(MeasuredPath1));
                }
            }
        }

        public string MeasuredPath2
        {
            get => _measuredPath2;
            set
            {
                if (_measuredPath2 != value)
                {
                    _measuredPath2 = value;
                    OnPropertyChanged(nameof(MeasuredPath2));
                }
            }
        }

        public string MeasuredPath3
        {
            get => _measuredPath3;
            set
            {
                if (_measuredPath3 != value)
                {
                    _measuredPath3 = value;
                    OnPropertyChanged(nameof(MeasuredPath3));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }
    public partial class ReportPanel : UserControl
    {
        /// <summary>
        /// Working references used by every add, update and clear method. The constructor points
        /// them at the public collections through RegisterCollection.
        /// </summary>
        private ObservableCollection<ReportData> _mainEntries;
        private ObservableCollection<ReportData> _redundancyEntries;

        public ObservableCollection<ReportData> MainReportEntries { get; set; }
        public ObservableCollection<ReportData> RedundancyEntries { get; set; }

        /// <summary>
        /// Calling this later changes which collections the methods edit, but not the grids'
        /// ItemsSource, which is fixed in the constructor.
        /// </summary>
        public void RegisterCollection(ObservableCollection<ReportData> mainCollection, ObservableCollection<ReportData> redundancyCollection)
        {
            _mainEntries = mainCollection;
            _redundancyEntries = redundancyCollection;
        }

        public ReportPanel()
        {
            InitializeComponent();

            MainReportEntries = new ObservableCollection<ReportData>();
            RedundancyEntries = new ObservableCollection<ReportData>();
            DataContext = this;

            RegisterCollection(MainReportEntries, RedundancyEntries);

            // Both grids bind to the default collection views, which are the same views the add
            // methods refresh later.
            mainGrid.ItemsSource = CollectionViewSource.GetDefaultView(_mainEntries);
            redundancyGrid.ItemsSource = CollectionViewSource.GetDefaultView(RedundancyEntries);
        }

        public void SetMainTitle(string title)
        {
            // Invoke blocks the caller until the UI thread has applied the colour and text, so it
            // can be called from worker threads.
            this.Dispatcher.Invoke(() =>
            {
                var brush = new SolidColorBrush();
                // The match is case-sensitive and "pass" is tested first. A title containing
                // "pass" is green, one containing "fail" is salmon, and anything else, including
                // "PASS", is wheat. A title containing both words is green.
                if (title.Contains("pass"))
                {
                    brush.Color = Colors.MediumSeaGreen;
                }
                else if (title.Contains("fail"))
                {
                    brush.Color = Colors.Salmon;
                }
                else
                {
                    brush.Color = Colors.Wheat;
                }

                bdMain.Background = brush;
                txtMain.Text = "Main " + title;
            }, DispatcherPriority.Normal);
        }

        public void SetRedundancyTitle(string title)
        {
            // Same colour rules as SetMainTitle, applied to the redundancy banner.
            this.Dispatcher.Invoke(() =>
            {
                var brush = new SolidColorBrush();
                if (title.Contains("pass"))
                {
                    brush.Color = Colors.MediumSeaGreen;
                }
                else if (title.Contains("fail"))
                {
                    brush.Color = Colors.Salmon;
                }
                else
                {
                    brush.Color = Colors.Wheat;
                }

                bdRedundancy.Background = brush;
                txtRedundancy.Text = "Redundancy " + title;
            }, DispatcherPriority.Normal);
        }

        public void AddMainFrequency(double[] frequencyList)
        {
            List<ReportData> tempList = new List<ReportData>();

            // Rows are built before the UI thread is involved. Num counts from 1 within each call,
            // so a second call numbers its rows 1, 2, … again rather than continuing. Frequency is
            // divided by 1e9 and shown with three decimals, so 2450000000 becomes "2.450".
            for (int x = 0; x < frequencyList.Length; x++)
            {
                ReportData data = new ReportData()
                {
                    Num = (tempList.Count + 1).ToString(),
                    Frequency = (frequencyList[x] / 1.0E+9).ToString("F3")
                };

                tempList.Add(data);
            }

            this.Dispatcher.Invoke(() =>
            {
                foreach (ReportData item in tempList)
                {
                    _mainEntries?.Add(item);
                }

                // Last() needs at least one row, so frequencyList must hold a value if the table
                // starts empty.
                mainGrid.ScrollIntoView(_mainEntries.Last());
            }, DispatcherPriority.Normal);
        }

        public void AddRedundancyFrequency(double[] frequencyList)
        {
            List<ReportData> tempList = new List<ReportData>();

            for (int x = 0; x < frequencyList.Length; x++)
            {
                ReportData data = new ReportData()
                {
                    Num = (tempList.Count + 1).ToString(),
                    Frequency = (frequencyList[x] / 1.0E+9).ToString("F3")
                };

                tempList.Add(data);
            }

            this.Dispatcher.Invoke(() =>
            {
                foreach (ReportData item in tempList)
                {
                    _redundancyEntries?.Add(item);
                }

                // Same precondition as the main table: at least one row must exist after the adds.
                redundancyGrid.ScrollIntoView(_redundancyEntries.Last());
            }, DispatcherPriority.Normal);
        }



        public void AddMainReport(double[] frequencyList, short[] calTable, double[][] measured)
        {
            List<ReportData> tempList = new List<ReportData>();

            // Each index x reads frequencyList[x], calTable[x] and measured[0..2][x]. So measured
            // needs three arrays, and every array must be at least as long as frequencyList. A
            // null calTable leaves both calibration cells empty; otherwise the phase is code ×
            // 5.625 with two decimals, so code 4 gives "22.50".
            for (int x = 0; x < frequencyList.Length; x++)
            {
                ReportData data = new ReportData()
                {
                    Num = (tempList.Count + 1).ToString(),
                    Frequency = (frequencyList[x] / 1.0E+9).ToString("F3"),
                    CalData = calTable == null ? "" : calTable[x].ToString(),
                    CalPhase = calTable == null ? "" : (calTable[x] * 5.625).ToString("F2"),
                    MeasuredPath1 = measured[0][x].ToString("F2"),
                    MeasuredPath2 = measured[1][x].ToString("F2"),
                    MeasuredPath3 = measured[2][x].ToString("F2")
                };

                tempList.Add(data);
            }

            this.Dispatcher.Invoke(() =>
            {
                foreach (ReportData item in tempList)
                {
                    _mainEntries?.Add(item);
                }

                // Refresh rebuilds the grid's view once, after the whole batch of adds.
                var view = CollectionViewSource.GetDefaultView(_mainEntries);
                view?.Refresh();
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Works like AddMainReport, but for the redundancy table.
        /// </summary>
        public void AddRedundancyReport(double[] frequencyList, short[] calTable, double[][] measured)
        {
            List<ReportData> tempList = new List<ReportData>();

            for (int x = 0; x < frequencyList.Length; x++)
            {
                ReportData data = new ReportData()
                {
                    Num = (tempList.Count + 1).ToString(),
                    Frequency = (frequencyList[x] / 1.0E+9).ToString("F3"),
                    CalData = calTable == null ? "" : calTable[x].ToString(),
                    CalPhase = calTable == null ? "" : (calTable[x] * 5.625).ToString("F2"),
                    MeasuredPath1 = measured[0][x].ToString("F2"),
                    MeasuredPath2 = measured[1][x].ToString("F2"),
                    MeasuredPath3 = measured[2][x].ToString("F2")
                };

                tempList.Add(data);
            }

            this.Dispatcher.Invoke(() =>
            {
                foreach (ReportData item in tempList)
                {
                    _redundancyEntries?.Add(item);
                }

                var view = CollectionViewSource.GetDefaultView(_redundancyEntries);
                view?.Refresh();
            }, DispatcherPriority.Normal);
        }


        public void UpdateMainMeasured(short[] calTable, double[] measured, int path)
        {
            this.Dispatcher.Invoke(() =>
            {
                // Always edits exactly the first 50 rows. The table must already hold at least 50
                // rows, and measured (and calTable, when not null) must hold at least 50 values.
                // The phase here uses one decimal, so code 4 gives "22.5".
                for (int x = 0; x < 50; x++)
                {
                    _mainEntries[x].CalData = calTable == null ? "" : calTable[x].ToString();
                    _mainEntries[x].CalPhase = calTable == null ? "" : (calTable[x] * 5.625).ToString("F1");

                    // path picks the measured column: 0, 1 and 2 map to Path1, Path2 and Path3.
                    // Any other value updates only the calibration cells.
                    switch (path)
                    {
                        case 0:
                            _mainEntries[x].MeasuredPath1 = measured[x].ToString("F2");
                            break;

                        case 1:
                            _mainEntries[x].MeasuredPath2 = measured[x].ToString("F2");
                            break;

                        case 2:
                            _mainEntries[x].MeasuredPath3 = measured[x].ToString("F2");
                            break;
                    }
                }

                var view = CollectionViewSource.GetDefaultView(_mainEntries);
                view?.Refresh();
            }, DispatcherPriority.Normal);
        }

        public void UpdateRedundancyMeasured(short[] calTable, double[] measured, int path)
        {
            this.Dispatcher.Invoke(() =>
            {
                // Same 50-row rule as UpdateMainMeasured, but the phase keeps two decimals, so
                // code 4 gives "22.50".
                for (int x = 0; x < 50; x++)
                {
                    _redundancyEntries[x].CalData = calTable == null ? "" : calTable[x].ToString();
                    _redundancyEntries[x].CalPhase = calTable == null ? "" : (calTable[x] * 5.625).ToString("F2");

                    switch (path)
                    {
                        case 0:
                            _redundancyEntries[x].MeasuredPath1 = measured[x].ToString("F2");
                            break;

                        case 1:
                            _redundancyEntries[x].MeasuredPath2 = measured[x].ToString("F2");
                            break;

                        case 2:
                            _redundancyEntries[x].MeasuredPath3 = measured[x].ToString("F2");
                            break;
                    }
                }

                var view = CollectionViewSource.GetDefaultView(_redundancyEntries);
                view?.Refresh();
            }, DispatcherPriority.Normal);
        }



        public void AddMainCalData(short[] calTable)
        {
            List<ReportData> tempList = new List<ReportData>();

            // Builds one row per calibration code with an empty frequency. The phase has one
            // decimal, so code 4 gives "22.5".
            for (int x = 0; x < calTable.Length; x++)
            {
                ReportData data = new ReportData()
                {
                    Num = (tempList.Count + 1).ToString(),
                    Frequency = "",
                    CalData = calTable[x].ToString(),
                    CalPhase = (calTable[x] * 5.625).ToString("F1"),
                };

                tempList.Add(data);
            }

            this.Dispatcher.Invoke(() =>
            {
                // The table is cleared before refilling, so this replaces its rows rather than
                // appending to them.
                _mainEntries.Clear();

                foreach (ReportData item in tempList)
                {
                    _mainEntries?.Add(item);
                }

                var view = CollectionViewSource.GetDefaultView(_mainEntries);
                view?.Refresh();
            }, DispatcherPriority.Normal);
        }

        public void AddRedundancyCalData(short[] calTable)
        {
            List<ReportData> tempList = new List<ReportData>();

            // Unlike the main variant, Frequency is not set here, so it stays null rather than
            // empty.
            for (int x = 0; x < calTable.Length; x++)
            {
                ReportData data = new ReportData()
                {
                    Num = (tempList.Count + 1).ToString(),
                    CalData = calTable[x].ToString(),
                    CalPhase = (calTable[x] * 5.625).ToString("F1"),
                };

                tempList.Add(data);
            }

            this.Dispatcher.Invoke(() =>
            {
                // Clearing first makes this a replacement of the redundancy rows.
                _redundancyEntries.Clear();

                foreach (ReportData item in tempList)
                {
                    _redundancyEntries?.Add(item);
                }

                var view = CollectionViewSource.GetDefaultView(_redundancyEntries);
                view?.Refresh();
            }, DispatcherPriority.Normal);
        }


        public void UpdateMainCalData(short[] calTable)
        {
            this.Dispatcher.Invoke(() =>
            {
                // Walks the existing rows, so calTable must hold at least as many codes as there
                // are rows; extra codes are ignored. Frequency and measured cells are left as they
                // are.
                for (int x = 0; x < _mainEntries.Count; x++)
                {
                    _mainEntries[x].CalData = calTable[x].ToString();
                    _mainEntries[x].CalPhase = (calTable[x] * 5.625).ToString("F1");
                }

                // Last() requires the table to hold at least one row.
                mainGrid.ScrollIntoView(_mainEntries.Last());
            }, DispatcherPriority.Normal);
        }

        public void UpdateRedundancyCalData(short[] calTable)
        {
            this.Dispatcher.Invoke(() =>
            {
                // Same rules as UpdateMainCalData, applied to the redundancy table.
                for (int x = 0; x < _redundancyEntries.Count; x++)
                {
                    _redundancyEntries[x].CalData = calTable[x].ToString();
                    _redundancyEntries[x].CalPhase = (calTable[x] * 5.625).ToString("F1");
                }

                redundancyGrid.ScrollIntoView(_redundancyEntries.Last());
            }, DispatcherPriority.Normal);
        }

        public void RemoveReportList(Role selectedRole)
        {
            this.Dispatcher.Invoke(() =>
            {
                // Role is tested bitwise, so a value combining Main and Redundancy clears both
                // tables, and a value with neither flag clears nothing.
                if ((selectedRole & Role.Main) == Role.Main)
                {
                    _mainEntries.Clear();
                }

                if ((selectedRole & Role.Redundancy) == Role.Redundancy)
                {
                    _redundancyEntries.Clear();
                }
            }, DispatcherPriority.Normal);
        }
    }
}
