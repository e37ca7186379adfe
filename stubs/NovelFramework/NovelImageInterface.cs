// Stand-in for the imaging host's drawing interfaces: a drawing window shows what its controller
// holds.
namespace NovelImageInterface
{
    public enum eMOUSETOOLTYPE
    {
        MTT_NONE,
        MTT_ANNOINPUT
    }

    public interface INovelGeneralDrawingController
    {
        eMOUSETOOLTYPE LButtonTool { get; set; }
        void SetDrawingObject(object drawingObject);
        object GetDrawingObject();
    }

    public interface INovelGeneralDrawingWnd
    {
        void SetDrawingController(INovelGeneralDrawingController controller, bool bRedraw);
        void MoveDrawingWnd(double x, double y, double width, double height);
        void InvalidateDrawingWnd();
    }
}
