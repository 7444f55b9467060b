using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using CydaRio.Models;

namespace CydaRio.Views
{
    /// <summary>
    /// The to-do list gadget: its tasks in their saved order, reordered by dragging.
    /// </summary>
    public partial class ToDoListGadget : UserControl
    {
        private readonly string _tasksPath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            @"Plugins\ToDoList\tasks.json"
        );

        private readonly ObservableCollection<ToDoTask> _tasks;

        public ToDoListGadget()
        {
            InitializeComponent();
            _tasks = new ObservableCollection<ToDoTask>(LoadTasks().OrderBy(t => t.SortOrder));
            TaskItemsControl.ItemsSource = _tasks;
        }

        /// <summary>
        /// A missing or unreadable file gives an empty list.
        /// </summary>
        private List<ToDoTask> LoadTasks()
        {
            try
            {
                if (File.Exists(_tasksPath))
                {
                    return JsonSerializer.Deserialize<List<ToDoTask>>(File.ReadAllText(_tasksPath, Encoding.UTF8)) ?? new List<ToDoTask>();
                }
            }
            catch (Exception)
            {
            }
            return new List<ToDoTask>();
        }

        /// <summary>
        /// Stores each task's place in the list as its SortOrder and saves the list.
        /// </summary>
        public void SyncTaskOrderAndSave()
        {
            for (int i = 0; i < _tasks.Count; i++)
            {
                _tasks[i].SortOrder = i;
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_tasksPath)!);
                File.WriteAllText(_tasksPath, JsonSerializer.Serialize(_tasks), new UTF8Encoding(true));
            }
            catch (Exception ex)
            {
                MessageBox.Show("ToDoリストの保存に失敗しました:\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
