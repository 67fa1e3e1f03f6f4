// Stand-in for the Windows API Code Pack's taskbar types (no version of the package is served).
// Taskbar progress and jump lists exist only on Windows, so IsPlatformSupported is false here and
// the other members only keep what they are given.
using System.Collections.Generic;

namespace Microsoft.WindowsAPICodePack.Taskbar
{
    public enum TaskbarProgressBarState
    {
        NoProgress = 0,
        Indeterminate = 1,
        Normal = 2,
        Error = 4,
        Paused = 8
    }

    public class TaskbarManager
    {
        private static readonly TaskbarManager instance = new TaskbarManager();

        public static bool IsPlatformSupported { get { return false; } }

        public static TaskbarManager Instance { get { return instance; } }

        public int ProgressValue { get; private set; }
        public int ProgressMaximum { get; private set; }
        public TaskbarProgressBarState ProgressState { get; private set; }

        public void SetProgressValue(int currentValue, int maximumValue)
        {
            ProgressValue = currentValue;
            ProgressMaximum = maximumValue;
        }

        public void SetProgressState(TaskbarProgressBarState state)
        {
            ProgressState = state;
        }
    }

    public class JumpListLink
    {
        public JumpListLink(string pathValue, string titleValue)
        {
            Path = pathValue;
            Title = titleValue;
        }

        public string Path { get; set; }
        public string Title { get; set; }
        public string Arguments { get; set; }
    }

    public class JumpListCustomCategory
    {
        public JumpListCustomCategory(string categoryName) { Name = categoryName; }

        public string Name { get; private set; }
        public List<JumpListLink> Items { get; } = new List<JumpListLink>();

        public void AddJumpListItems(params JumpListLink[] items) { Items.AddRange(items); }
    }

    public class JumpList
    {
        public List<JumpListCustomCategory> Categories { get; } = new List<JumpListCustomCategory>();

        public static JumpList CreateJumpList() { return new JumpList(); }

        public void AddCustomCategories(params JumpListCustomCategory[] categories) { Categories.AddRange(categories); }

        /// <summary>
        /// Refresh does nothing in this stub. In the Code Pack it writes the collected categories
        /// to the window's taskbar jump list.
        /// </summary>
        public void Refresh() { }
    }
}
