/*
 * A WPF user control that shows a live list of log records in a DataGrid and keeps it scrolled to
 * the newest entry while the user stays at the bottom. Setting LogCollection hands the collection
 * to the view model and starts a dispatcher timer. Clearing the collection or unloading the
 * control stops the timer, and loading again restarts it. Each tick checks the grid's inner
 * ScrollViewer, found once after the grid loads. If the view is within 2 pixels of the end, the
 * tick scrolls to the end and runs again after 100 ms; otherwise the next tick comes after 300 ms.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Tools.CQ.LI.Logging;
using Tools.CQ.LI.ViewModels;

namespace Tools.CQ.LI.Controls
{
    /// <summary>
    /// LogRecordViewer.xaml 的交互逻辑
    /// </summary>
    public partial class LogRecordViewer : UserControl
    {
        /// <summary>
        /// Changes go through OnLogCollectionChanged, which is where the collection reaches the
        /// view model and where the timer is started or stopped.
        /// </summary>
        public static readonly DependencyProperty LogCollectionProperty =
            DependencyProperty.Register(nameof(LogCollection), typeof(ObservableCollection<LogRecord>), typeof(LogRecordViewer),
                new PropertyMetadata(null, OnLogCollectionChanged));

        public ObservableCollection<LogRecord> LogCollection
        {
            get => (ObservableCollection<LogRecord>)GetValue(LogCollectionProperty);
            set => SetValue(LogCollectionProperty, value);
        }
        
        public LogRecordViewerViewModel ViewModel { get; }

        public LogRecordViewer()
        {
            // Created before InitializeComponent, so the grid's ItemsSource binding finds it.
            ViewModel = new LogRecordViewerViewModel();
            InitializeComponent();
            // The timer is created stopped, with Background priority so ticks queue behind input
            // and rendering. Passing the control's Dispatcher keeps the ticks on the UI thread,
            // which the ScrollViewer calls require.
            _refreshTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Background, OnTimerTick, this.Dispatcher);
            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Attach receives null when the collection is cleared. _timerStarted keeps Start and Stop
        /// from being repeated; for example, replacing one non-null collection with another leaves
        /// the running timer alone.
        /// </summary>
        private static void OnLogCollectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var viewer = (LogRecordViewer)d;
            viewer.ViewModel.Attach(e.NewValue as ObservableCollection<LogRecord>);
            if (e.NewValue != null && !viewer._timerStarted)
            {
                viewer._refreshTimer.Start();
                viewer._timerStarted = true;
            }
            else if (e.NewValue == null && viewer._timerStarted)
            {
                viewer._refreshTimer.Stop();
                viewer._timerStarted = false;
            }
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            // The position is read before the scroll is queued, so a user who scrolled up since
            // the last tick stops being followed at once.
            bool wasNearBottom = IsNearBottom();
            _isAutoFollowing = wasNearBottom;

            if (wasNearBottom)
            {
                // 用户处于尾部跟随状态，确保滚动到最新日志（以 Loaded 优先级延后执行，避免 ScrollableHeight 未更新）
                this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        _listScrollViewer?.ScrollToEnd();
                    }), DispatcherPriority.Loaded);
            }

            // 尾部跟随模式下提高刷新频率，浏览日志时降低以节省资源
            _refreshTimer.Interval = TimeSpan.FromMilliseconds(wasNearBottom ? 100 : 300);
        }

        /// <summary>
        /// DataGrid Loaded：缓存内部 ScrollViewer 引用
        /// </summary>
        private void LogListView_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs after the grid's template has produced its visual tree; before then the field
            // stays null.
            _listScrollViewer = FindVisualChild<ScrollViewer>(logDataGrid);
        }

        /// <summary>
        /// 判断滚动位置是否在尾部附近（阈值 2px）
        /// </summary>
        private bool IsNearBottom()
        {
            // With no ScrollViewer yet, the view counts as being at the bottom, so following is on
            // from the start.
            if (_listScrollViewer == null) return true;
            // Example: ScrollableHeight 500 and VerticalOffset 498.5 leave 1.5, within the 2.0
            // threshold, so the view follows; an offset of 497 leaves 3, so it does not. A
            // ScrollableHeight of 0 means everything fits, which also counts as the bottom.
            return _listScrollViewer.ScrollableHeight <= 0 ||
                   (_listScrollViewer.ScrollableHeight - _listScrollViewer.VerticalOffset) <= AutoFollowThreshold;
        }

        /// <summary>
        /// Loaded again after an unload (e.g. a tab switch): restarts the timer the unload stopped.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Restarts only if a collection is still set, so a control with no collection stays
            // idle after being shown again.
            if (LogCollection != null && !_timerStarted)
            {
                _refreshTimer.Start();
                _timerStarted = true;
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Stopping on unload keeps a hidden control from ticking; the cleared flag lets
            // OnLoaded restart it.
            if (_timerStarted)
            {
                _refreshTimer.Stop();
                _timerStarted = false;
            }
        }
        
        /// <summary>
        /// 跟随标志：接近尾部时为 true，否则为 false
        /// </summary>
        private bool _isAutoFollowing = true;
        /// <summary>
        /// 刷新定时器
        /// </summary>
        private readonly DispatcherTimer _refreshTimer;
        /// <summary>
        /// 刷新定时器是否已启动
        /// </summary>
        private bool _timerStarted;
        /// <summary>
        /// DataGrid 内部的 ScrollViewer
        /// </summary>
        private ScrollViewer _listScrollViewer;
        /// <summary>
        /// 跟随阈值
        /// </summary>
        private const double AutoFollowThreshold = 2.0;
        
        /// <summary>
        /// 选中项变化时同步到 ViewModel
        /// </summary>
        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An item that is not a LogRecordViewModel, or no selection at all, sets SelectedEntry
            // to null.
            if (sender is DataGrid lv)
                ViewModel.SelectedEntry = lv.SelectedItem as LogRecordViewModel;
        }
        
        /// <summary>
        /// Pre-order depth-first search: each child is tested before its own subtree, and the first
        /// match in that order is returned, or null if there is none.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild)
                    return typedChild;
                var result = FindVisualChild<T>(child);
                if (result != null)
                    return result;
            }
            return null;
        }
    }
}
