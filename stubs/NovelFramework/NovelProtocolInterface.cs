// Stand-in for the imaging host's activity protocol: the interfaces a module's activity and display
// widget implement.
namespace NovelProtocolInterface
{
    public interface INovelActivity
    {
    }

    public interface INovelActivityDisplayWidget
    {
        INovelActivity Activity { get; set; }
        string Title { get; set; }
        void Show(bool bShow);
        void UpdatePanel(string updateContent = "");
    }
}
