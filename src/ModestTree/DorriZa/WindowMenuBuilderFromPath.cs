using System;
using System.Linq;

namespace ModestTree.DorriZa
{
    /// <summary>
    /// Builds a WindowMenu tree from slash-separated paths: "File/Save" puts a Save item in a File
    /// submenu. Items come in the order they were added; a path added twice keeps the later action.
    /// </summary>
    public class WindowMenuBuilderFromPath
    {
        WindowMenuItem _root = NewRoot();

        static WindowMenuItem NewRoot()
        {
            return new WindowMenuItem()
            {
                Text = "",
                IsEnabled = true
            };
        }

        public void Clear()
        {
            _root = NewRoot();
        }

        public void AddItem(string path, Action action)
        {
            var current = _root;

            foreach (var name in PathUtil.SplitPath(path))
            {
                var child = current.Children.FirstOrDefault(x => x.Text == name);

                if (child == null)
                {
                    child = new WindowMenuItem()
                    {
                        Text = name,
                        IsEnabled = true
                    };
                    current.Children.Add(child);
                }

                current = child;
            }

            current.Callback = action;
        }

        public WindowMenuItem BuildMenu()
        {
            return _root;
        }
    }
}
