/*
 * Contract for an archive packer: converting the index, adding and removing entries, writing the
 * index, and attaching progress and error callbacks.
 */
namespace PRIRAVIO.Lineage1
{
    public interface IPackingLibrary
    {
        
        bool CheckAndTransformIndex();
        bool AddElement(string filePath);
        bool RemoveElement(string fileName);
        bool WriteIndex();
        void FinalizeCommander();
        void SetOptimizingProgress(L1UpdateProvider.StatusProgress progress);
        void SetExceptionInfo(PackingModule.InternalException exception);
    }
}
