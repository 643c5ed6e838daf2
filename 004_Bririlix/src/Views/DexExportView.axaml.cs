/*
 * Lets a DexExportViewModel scroll the DexScroller to its end and focus and select all text in
 * tbFileName, through its ScrollDown and FocusTextBox events. On each DataContext change the
 * handlers move from the old view model to the new one, so a replaced model no longer drives this
 * view.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Bririlix.ViewModels;
using System;

namespace Bririlix.Views;

public partial class DexExportView : UserControl
{

    private DexExportViewModel _viewModel;
    private ScrollViewer _scrollViewer;
    private TextBox _textBox;

    public DexExportView()
    {
        InitializeComponent();
        this.DataContextChanged += DexExportView_DataContextChanged;
    }

    private void DexExportView_DataContextChanged(object sender, EventArgs e)
    {
        //Detach the handlers from the view model being replaced
        if (_viewModel != null)
        {
            _viewModel.ScrollDown -= _viewModel_ScrollDown;
            _viewModel.FocusTextBox -= _viewModel_FocusTextBox;
        }

        // A direct cast, so any DataContext other than null or a DexExportViewModel throws
        // InvalidCastException here.
        _viewModel = (DexExportViewModel)DataContext;

        if (_viewModel != null)
        {
            _viewModel.ScrollDown += _viewModel_ScrollDown;
            _viewModel.FocusTextBox += _viewModel_FocusTextBox;

            _scrollViewer = this.GetControl<ScrollViewer>("DexScroller");
            _textBox = this.GetControl<TextBox>("tbFileName");
        }
    }

    private void _viewModel_FocusTextBox(object sender, EventArgs e)
    {
        // Stays null until a non-null view model has been attached.
        if (_textBox != null)
        {
            _textBox.Focus();
            _textBox.SelectAll();
        }
    }

    private void _viewModel_ScrollDown(object sender, EventArgs e)
    {
        if (_scrollViewer != null)
        {
            _scrollViewer.ScrollToEnd();
        }

    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
