/*
 * Page contract: RefreshAll recomputes contents; Tick handles periodic work, which SplitPage
 * leaves empty.
 */
namespace HuntMultiView
{
    internal interface IRefresh
    {
        void RefreshAll();
        void Tick();
    }
}
