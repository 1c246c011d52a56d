/*
 * Picks the cell layout for each chat message in a list. System messages share one template. Text,
 * image and file messages get a right-hand variant when the submitter's openId matches the current
 * user's openId, and a left-hand variant otherwise. Any other type falls back to the system
 * template. All seven templates are built once in the constructor and reused for every item.
 */
using Xamarin.Forms;

namespace One
{
    public class ChatDataTemplateSelector : DataTemplateSelector
    {
        private readonly DataTemplate systemCellDataTemplate;

        private readonly DataTemplate rightCellDataTemplate;

        private readonly DataTemplate leftCellDataTemplate;

        private readonly DataTemplate rightImageCellDataTemplate;

        private readonly DataTemplate leftImageCellDataTemplate;

        private readonly DataTemplate rightFileCellDataTemplate;

        private readonly DataTemplate leftFileCellDataTemplate;

        public ChatDataTemplateSelector()
        {
            this.systemCellDataTemplate = new DataTemplate(typeof(Views.SystemViewCell));
            this.rightCellDataTemplate = new DataTemplate(typeof(Views.RightViewCell));
            this.leftCellDataTemplate = new DataTemplate(typeof(Views.LeftViewCell));
            this.rightImageCellDataTemplate = new DataTemplate(typeof(Views.RightImageViewCell));
            this.leftImageCellDataTemplate = new DataTemplate(typeof(Views.LeftImageViewCell));
            this.rightFileCellDataTemplate = new DataTemplate(typeof(Views.RightFileViewCell));
            this.leftFileCellDataTemplate = new DataTemplate(typeof(Views.LeftFileViewCell));

        }

        /// <summary>
        /// A null item yields no template. Other items are expected to be MessageDto instances, and
        /// text, image and file messages need a submitter, because its openId is read below.
        /// </summary>
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            if (item == null)
                return null;

            MessageDto messageDto = item as MessageDto;

            if (messageDto.type == TypeEnm.SYSTEM.Name)
            {
                return this.systemCellDataTemplate;
            }
            else if (messageDto.type == TypeEnm.TEXT.Name)
            {
                // Messages whose submitter openId matches the logged-in user's openId are drawn on
                // the right. Any other openId, including another account's, is drawn on the left.
                if (messageDto.submitter.openId == CurrentUserManager.Instance.CurrentUser.openId)
                {
                    return this.rightCellDataTemplate;
                }
                else
                {
                    return this.leftCellDataTemplate;
                }
            }
            else if (messageDto.type == TypeEnm.IMAGE.Name)
            {
                if (messageDto.submitter.openId == CurrentUserManager.Instance.CurrentUser.openId)
                {
                    return this.rightImageCellDataTemplate;
                }
                else
                {
                    return this.leftImageCellDataTemplate;
                }
            }
            else if (messageDto.type == TypeEnm.FILE.Name)
            {
                if (messageDto.submitter.openId == CurrentUserManager.Instance.CurrentUser.openId)
                {
                    return this.rightFileCellDataTemplate;
                }
                else
                {
                    return this.leftFileCellDataTemplate;
                }
            }

            // Reached for any type string that none of the branches above matched, so unknown
            // message kinds still render, using the system layout.
            return this.systemCellDataTemplate;
        }
    }
}
