using CalleLix.ZALDETOR;

namespace CalleLix.Swapper.P2PStack.Interfaces
{
}
