/*
 * Carries a chosen mod action, the mod it targets and the related view model to ModActionRequested
 * subscribers.
 */
using System;
using PelleZa.ViewModels;
using PelleZa.Data.DTOs;

namespace PelleZa.Controls;

public class ModActionEventArgs : EventArgs
{
	public ModAction Action { get; }
	public ModDisplayDto Mod { get; }
	public ModDisplayViewModel ViewModel { get; }

	public ModActionEventArgs(ModAction action, ModDisplayDto mod, ModDisplayViewModel viewModel)
	{
		Action = action;
		Mod = mod;
		ViewModel = viewModel;
	}
}
