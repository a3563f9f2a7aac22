using System.Threading.Tasks;
using UiViewModels.Actions;

namespace NortaRio
{
    /// <summary>
    /// Base of the plug-in's menu actions: all of them stand in one TelvoNex category.
    /// </summary>
    public abstract class CuiActionCommandAdapterBase : CuiActionCommandAdapter
    {
        public override string ActionText => InternalActionText;

        public override string Category => InternalCategory;

        public override string InternalCategory => "TelvoNex";

        public override void Execute(object parameter)
        {
            _ = InternalExecute();
        }

        public abstract Task<bool> InternalExecute();
    }
}
