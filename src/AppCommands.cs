using System.Windows.Input;

namespace Rendario.Infra.LogViewer
{
    public class AppCommands
    {
        #region Private Data

        static private RoutedUICommand openOnline;

        static private RoutedCommand doubleClickProperties;

        #endregion PrivateData

        #region Constructor

        static AppCommands()
        {
            CreateOpenOnlineCmd();
            CreateDoubleClickPropertiesCmd();
            CreateFiltersCmd();
            CreateDeleteFiltersCmd();
            CreateHighLightFiltersCmd();
            CreateFindNextCmd();
            CreateFindPrevCmd();
            CreateAutoSizeMessageViewCmd();
            CreateBookmarkCmd();
            CreateFindNextBookmarkCmd();
            CreateFindPrevBookmarkCmd();
            CreateClearBookmarksCmd();
            CreateLastRangeCmd();
            CreateAtCmd();
            CreateFromNowRangeCmd();
            CreateEntireRangeCmd();
            CreateSaveAllCmd();
        }
        #endregion Constructor

        #region Private Methods
        static private void CreateOpenOnlineCmd()
        {
            // Create the key gesture for Ctrl+Shift+O
            KeyGesture kg = new KeyGesture(Key.O,
                                            ModifierKeys.Control | ModifierKeys.Shift,
                                            "Ctrl+Shift+O");

            // Create the shortcut command
            openOnline = new RoutedUICommand("Open O_nline...",
                                              "OpenOnline",
                                              typeof(AppCommands));

            // Set Ctrl+Shift+O as the shortcut for this command
            openOnline.InputGestures.Add(kg);

        }

        static private void CreateDeleteFiltersCmd()
        {
            // Create the key gesture for Ctrl+D
            KeyGesture kg = new KeyGesture(Key.D,
                                            ModifierKeys.Control,
                                            "Ctrl+D");

            // Create the shortcut command
            deleteFiltersCmd = new RoutedUICommand("_Delete filters...",
                                              "Delete filters",
                                              typeof(AppCommands));

            // Set Ctrl+D as the shortcut for this command
            deleteFiltersCmd.InputGestures.Add(kg);
        }

        static private void CreateFiltersCmd()
        {
            // Create the key gesture for Ctrl+I
            KeyGesture kg = new KeyGesture(Key.I,
                                            ModifierKeys.Control,
                                            "Ctrl+I");

            // Create the shortcut command
            filtersCmd = new RoutedUICommand("_Include/Exclude Filters...",
                                              "Include/Exclude Filters",
                                              typeof(AppCommands));

            // Set Ctrl+I as the shortcut for this command
            filtersCmd.InputGestures.Add(kg);
        }

        static private void CreateHighLightFiltersCmd()
        {
            // Create the key gesture for Ctrl+H
            KeyGesture kg = new KeyGesture(Key.H,
                                            ModifierKeys.Control,
                                            "Ctrl+H");

            // Create the shortcut command
            highLightFiltersCmd = new RoutedUICommand("_HighLight Filters...",
                                              "HighLight Filters",
                                              typeof(AppCommands));

            // Set Ctrl+H as the shortcut for this command
            highLightFiltersCmd.InputGestures.Add(kg);
        }

        static private void CreateDoubleClickPropertiesCmd()
        {
            // Create the mouse gesture for a left double click
            MouseGesture mg = new MouseGesture(MouseAction.LeftDoubleClick, ModifierKeys.None);

            // Create the shortcut command
            doubleClickProperties = new RoutedCommand("DoubleClickProperties",
                                              typeof(AppCommands));

            // Set the left double click as the shortcut for this command
            doubleClickProperties.InputGestures.Add(mg);
        }

        static private void CreateFindNextCmd()
        {
            // Create the key gesture for F3
            KeyGesture kg = new KeyGesture(Key.F3,
                                            ModifierKeys.None,
                                            "F3");

            // Create the shortcut command
            findNextCmd = new RoutedCommand("FindNext",
                                              typeof(AppCommands));

            // Set F3 as the shortcut for this command
            findNextCmd.InputGestures.Add(kg);
        }

        static private void CreateFindPrevCmd()
        {
            // Create the key gesture for Shift+F3
            KeyGesture kg = new KeyGesture(Key.F3,
                                            ModifierKeys.Shift,
                                            "Shift+F3");

            // Create the shortcut command
            findPrevCmd = new RoutedCommand("FindPrev",
                                              typeof(AppCommands));

            // Set Shift+F3 as the shortcut for this command
            findPrevCmd.InputGestures.Add(kg);
        }

        static private void CreateAutoSizeMessageViewCmd()
        {
            // Create the key gesture for Ctrl+Add
            KeyGesture kg = new KeyGesture(Key.Add,
                                            ModifierKeys.Control,
                                            "Ctrl+Add");

            // Create the shortcut command
            autoSizeMessageViewCmd = new RoutedCommand("AutoSizeMessageView",
                                              typeof(AppCommands));

            // Set Ctrl+Add as the shortcut for this command
            autoSizeMessageViewCmd.InputGestures.Add(kg);
        }

        static private void CreateBookmarkCmd()
        {
            // Create the key gesture for F9
            KeyGesture kg = new KeyGesture(Key.F9,
                                            ModifierKeys.None,
                                            "F9");

            // Create the shortcut command
            bookmarkCmd = new RoutedCommand("Bookmark",
                                              typeof(AppCommands));

            // Set F9 as the shortcut for this command
            bookmarkCmd.InputGestures.Add(kg);
        }

        static private void CreateFindNextBookmarkCmd()
        {
            // Create the key gesture for F2
            KeyGesture kg = new KeyGesture(Key.F2,
                                            ModifierKeys.None,
                                            "F2");

            // Create the shortcut command
            findNextBookmarkCmd = new RoutedCommand("FindNextBookmark",
                                              typeof(AppCommands));

            // Set F2 as the shortcut for this command
            findNextBookmarkCmd.InputGestures.Add(kg);
        }

        static private void CreateFindPrevBookmarkCmd()
        {
            // Create the key gesture for Shift+F2
            KeyGesture kg = new KeyGesture(Key.F2,
                                            ModifierKeys.Shift,
                                            "Shift+F2");

            // Create the shortcut command
            findPrevBookmarkCmd = new RoutedCommand("FindPrevBookmark",
                                              typeof(AppCommands));

            // Set Shift+F2 as the shortcut for this command
            findPrevBookmarkCmd.InputGestures.Add(kg);
        }

        static private void CreateClearBookmarksCmd()
        {
            // Create the key gesture for F10
            KeyGesture kg = new KeyGesture(Key.F10,
                                            ModifierKeys.None,
                                            "F10");

            // Create the shortcut command
            clearBookmarksCmd = new RoutedCommand("DeleteBookmarks",
                                              typeof(AppCommands));

            // Set F10 as the shortcut for this command
            clearBookmarksCmd.InputGestures.Add(kg);
        }

        static private void CreateLastRangeCmd()
        {
            // Create the key gesture for Ctrl+Shift+L
            KeyGesture kg = new KeyGesture(Key.L,
                                            ModifierKeys.Control | ModifierKeys.Shift,
                                            "Ctrl+Shift+L");

            // Create the shortcut command
            setLastRangeCmd = new RoutedCommand("SetLastRange",
                                              typeof(AppCommands));

            // Set Ctrl+Shift+L as the shortcut for this command
            setLastRangeCmd.InputGestures.Add(kg);
        }

        static private void CreateFromNowRangeCmd()
        {
            // Create the key gesture for Ctrl+Shift+N
            KeyGesture kg = new KeyGesture(Key.N,
                                            ModifierKeys.Control | ModifierKeys.Shift,
                                            "Ctrl+Shift+N");

            // Create the shortcut command
            setFromNowRangeCmd = new RoutedCommand("SetFromNowRange",
                                              typeof(AppCommands));

            // Set Ctrl+Shift+N as the shortcut for this command
            setFromNowRangeCmd.InputGestures.Add(kg);
        }

        static private void CreateEntireRangeCmd()
        {
            // Create the key gesture for Ctrl+Shift+A
            KeyGesture kg = new KeyGesture(Key.A,
                                            ModifierKeys.Control | ModifierKeys.Shift,
                                            "Ctrl+Shift+A");

            // Create the shortcut command
            setEntireRangeCmd = new RoutedCommand("SetEntireRange",
                                              typeof(AppCommands));

            // Set Ctrl+Shift+A as the shortcut for this command
            setEntireRangeCmd.InputGestures.Add(kg);
        }

        static private void CreateAtCmd()
        {
            // Create the key gesture for Ctrl+Shift+P
            KeyGesture kg = new KeyGesture(Key.P,
                                            ModifierKeys.Control | ModifierKeys.Shift,
                                            "Ctrl+Shift+P");

            // Create the shortcut command
            setAtCmd = new RoutedCommand("SetAt",
                                              typeof(AppCommands));


            // Set Ctrl+Shift+P as the shortcut for this command
            setAtCmd.InputGestures.Add(kg);
        }

        static private void CreateSaveAllCmd()
        {

            // Create the shortcut command
            saveAllCmd = new RoutedCommand("SaveAll",
                                              typeof(AppCommands));
        }
        #endregion Private Methods

        #region Public Members

        static public RoutedUICommand OpenOnline
        {
            get
            {
                return openOnline;
            }
        }

        static public RoutedCommand DoubleClickProperties
        {
            get
            {
                return doubleClickProperties;
            }
        }

        static private RoutedUICommand deleteFiltersCmd;
        static public RoutedUICommand DeleteFiltersCmd
        {
            get
            {
                return deleteFiltersCmd;
            }
        }

        static private RoutedUICommand filtersCmd;
        static public RoutedUICommand FiltersCmd
        {
            get
            {
                return filtersCmd;
            }
        }

        static private RoutedUICommand highLightFiltersCmd;
        static public RoutedUICommand HighLightFiltersCmd
        {
            get
            {
                return highLightFiltersCmd;
            }
        }

        static private RoutedCommand findNextCmd;
        static public RoutedCommand FindNextCmd
        {
            get
            {
                return findNextCmd;
            }
        }

        static private RoutedCommand findPrevCmd;
        static public RoutedCommand FindPrevCmd
        {
            get
            {
                return findPrevCmd;
            }
        }

        static private RoutedCommand autoSizeMessageViewCmd;
        static public RoutedCommand AutoSizeMessageViewCmd
        {
            get
            {
                return autoSizeMessageViewCmd;
            }
        }

        static private RoutedCommand bookmarkCmd;
        static public RoutedCommand BookmarkCmd
        {
            get
            {
                return bookmarkCmd;
            }
        }

        static private RoutedCommand findNextBookmarkCmd;
        static public RoutedCommand FindNextBookmarkCmd
        {
            get
            {
                return findNextBookmarkCmd;
            }
        }

        static private RoutedCommand findPrevBookmarkCmd;
        static public RoutedCommand FindPrevBookmarkCmd
        {
            get
            {
                return findPrevBookmarkCmd;
            }
        }

        static private RoutedCommand clearBookmarksCmd;
        static public RoutedCommand DeleteBookmarksCmd
        {
            get
            {
                return clearBookmarksCmd;
            }
        }

        static private RoutedCommand setLastRangeCmd;
        static public RoutedCommand SetLastRangeCmd
        {
            get
            {
                return setLastRangeCmd;
            }
        }

        static private RoutedCommand setAtCmd;
        static public RoutedCommand SetAtCmd
        {
            get
            {
                return setAtCmd;
            }
        }

        static private RoutedCommand setFromNowRangeCmd;
        static public RoutedCommand SetFromNowCmd
        {
            get
            {
                return setFromNowRangeCmd;
            }
        }

        static private RoutedCommand setEntireRangeCmd;
        static public RoutedCommand SetEntireRangeCmd
        {
            get
            {
                return setEntireRangeCmd;
            }
        }

        static private RoutedCommand saveAllCmd;
        static public RoutedCommand SaveAll
        {
            get
            {
                return saveAllCmd;
            }
        }

        #endregion Public Members
    }
}
