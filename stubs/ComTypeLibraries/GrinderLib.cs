// Stand-in for the COM type library GrinderLib of the batch translator that loads the add-in.
// The translator implements IGrinderProgress and hands it to TranslateTaroDocumet; only the
// members that the add-in calls are declared.
namespace GrinderLib
{
    public interface IGrinderProgress
    {
        // 1 means that the user canceled.
        int IsCancel();
        void NoteTotalSize(int size);
        void NoteProcessed(int size);
        // 1 success, 0 failure.
        void Done(int result);
    }
}
