using System;
using BelviLor.Providers;

namespace BelviLor.UI
{
    public class ChatAttachmentHandler
    {
        private readonly IChatAttachmentContext _context;
        private readonly ChatProvider _chatProvider;

        public ChatAttachmentHandler(IChatAttachmentContext context, ChatProvider chatProvider)
        {
            _context = context;
            _chatProvider = chatProvider;
        }

        public void HandleAttachButtonClick() { throw new NotImplementedException(); }
        public void AttachFromPath(string filePath) { throw new NotImplementedException(); }
        public void TryAutoAttachAfterLoad() { throw new NotImplementedException(); }
        public bool IsAttachDisabledForCurrentMode() { throw new NotImplementedException(); }
        public void ApplyAttachButtonState(bool enabled) { throw new NotImplementedException(); }
        public void RunAttachContextPipeline(string[] paths, bool reopenChat, bool clearEditIntentAfterOpen) { throw new NotImplementedException(); }
    }
}
