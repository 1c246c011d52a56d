using Xamarin.Forms;

namespace One
{
    //đây chỉ là một view cụ thể cho Title nằm trong NavigationBar
    //vì cần đẹp, nên bắt buộc phải tạo riêng 1 UI. 
    public class OnePageHeaderTitleView: View
    {
        /// <summary>
        /// Each instance has its own layout and label.
        /// </summary>
        RelativeLayout _relativeLayout;
        Label _labelTitle;

        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(OnePageHeaderTitleView), null,
                                                                                        BindingMode.OneWay, null, OnTitlePropertyChanged);
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set
            {
                if (Title == value)
                    return;

                SetValue(TitleProperty, value);
                OnPropertyChanged(nameof(Title));
            }
        }

        static void OnTitlePropertyChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            var view = (OnePageHeaderTitleView)bindable;
            // Asks for a new measure because the title length can change the view's size.
            view.InvalidateMeasure();

            // Writes to this instance's label; a null title leaves the old text.
            if (newvalue != null) view._labelTitle.Text = newvalue.ToString();
        }

        public OnePageHeaderTitleView() : base()
        {
            _relativeLayout = new RelativeLayout();
            _labelTitle = new Label();
        }
    }
}
