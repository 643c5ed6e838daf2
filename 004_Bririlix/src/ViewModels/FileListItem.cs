using System;
using System.Windows.Input;
using Bririlix.Configuration;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bririlix.ViewModels
{
    public partial class FileListItem : ObservableObject
    {
        [ObservableProperty]
        private FileItemType type;
        [ObservableProperty] 
        private string fileName;
        [ObservableProperty]
        private string filePath;
        [ObservableProperty]
        private bool selected;
        [ObservableProperty]
        private bool completed;

        /// <summary>
        /// 文件选择命令
        /// </summary>
        public ICommand SelectCommand { get; private set; }
        
        /// <summary>
        /// Items start unselected and not completed.
        /// </summary>
        public FileListItem(FileItemType fileType, string name, string path)
        {
            this.Type = fileType;
            this.FileName = name;
            this.FilePath = path;
            this.Selected = false;
            this.Completed = false;
            //文件选择命令
            this.SelectCommand = new RelayCommand(this.Select);
        }
        
        public void SetSelected(bool isSelected)
        {
            if (isSelected)
            {
                // Selecting an unsupported file is silently ignored, so Selected can stay false
                // after a true request.
                if (this.Type != FileItemType.NOT_SUPPORTED)
                {
                    this.Selected = true;
                }
            }
            else
            {
                // Clearing is always allowed, whatever the kind.
                this.Selected = isSelected;
            }
        }
        
        private void Select()
        {
            if (this.Selected)
            {
                this.Selected = false;
            }
            else
            {
                // The same rule applies here: the toggle only switches on for supported kinds, so
                // clicking an unsupported file does nothing.
                if (this.Type != FileItemType.NOT_SUPPORTED)
                {
                    this.Selected = true;
                }
            }
        }
    }
}
