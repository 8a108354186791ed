/*
 * Namespaces the program's files import (`using Dorroren.WinUI.X;`) for which no type of theirs is
 * left: declaring them lets those `using` lines resolve. Services, Settings, Input, ViewModels,
 * Validation, Editor, Audio, Emulation, Embedder and Hardware are each imported by one to three
 * MainWindow partials or CabinetView, and no name used there is missing in a way that points at them.
 */
namespace Dorroren.WinUI.Services { }
namespace Dorroren.WinUI.Settings { }
namespace Dorroren.WinUI.Input { }
namespace Dorroren.WinUI.ViewModels { }
namespace Dorroren.WinUI.Validation { }
namespace Dorroren.WinUI.Editor { }
namespace Dorroren.WinUI.Audio { }
namespace Dorroren.WinUI.Emulation { }
namespace Dorroren.WinUI.Embedder { }
namespace Dorroren.WinUI.Hardware { }
