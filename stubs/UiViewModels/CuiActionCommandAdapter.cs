// Stand-in for 3ds Max's UiViewModels assembly, which only 3ds Max supplies: the base of the
// menu actions that 3ds Max lists and runs.
namespace UiViewModels.Actions
{
    public abstract class CuiActionCommandAdapter
    {
        public abstract string ActionText { get; }

        public abstract string Category { get; }

        public abstract string InternalActionText { get; }

        public abstract string InternalCategory { get; }

        public abstract void Execute(object parameter);
    }
}
