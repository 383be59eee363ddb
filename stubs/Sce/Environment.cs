// Stand-in for the console SDK's system dialogs (Sce.PlayStation.Core.Environment): the state and
// result of a common dialog such as the store's.
namespace Sce.PlayStation.Core.Environment
{
	public enum CommonDialogState { None, Running, Finished }
	public enum CommonDialogResult { OK, Canceled, Error }
}
