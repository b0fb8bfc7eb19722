/*
 * Message dialog kinds; DialogService confirms with Question or Danger, alerts default to Info.
 */
using System.Windows;

namespace ElreRia.Desktop.ViewModels;

public enum MessageKind { Info, Question, Success, Danger }
