/*
 * Shows a four-slide welcome tour and raises Finished when the user leaves it from the last slide.
 * Configure picks one of two slide sets and sets the availability text, Back, Next and the step
 * radio buttons move a shared zero-based index, and Render redraws the slide text, counter, button
 * states and checked step from that index. Artwork is swapped for a text alternative whenever
 * Windows high contrast is active, and this is re-checked on each theme change while the view is
 * loaded.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Design;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>Four-step guided tour of the workflows available in this client.</summary>
public partial class WelcomeView : UserControl
{
    /// <summary>
    /// Zero-based position of the current slide, from 0 to 3. Render uses it to index both the
    /// slide array and the step buttons.
    /// </summary>
    private int index;
    private bool setup;
    /// <summary>
    /// True only for a production client that is not in setup. Render then reads OperationsSlides
    /// instead of Slides.
    /// </summary>
    private bool operations;
    /// <summary>
    /// Raised when the user leaves the tour, either through OnFinish or by pressing Next on the
    /// last slide.
    /// </summary>
    public event EventHandler? Finished;
    public WelcomeView()
    {
        InitializeComponent();
        // Subscribing on Loaded and removing the handler on Unloaded ties the theme handler to the
        // time the view is in the visual tree. Calling RenderArtwork on load applies the
        // high-contrast state that is current at that moment.
        Loaded += (_, _) => { Theme.Changed += OnThemeChanged; RenderArtwork(); };
        Unloaded += (_, _) => Theme.Changed -= OnThemeChanged;
        // Draws the first slide of the default set, so the view has content before Configure is
        // called.
        Render();
    }
    public void Configure(bool isSetup, bool isOnline, bool isProduction = false)
    {
        // Setup takes precedence over production. For example, isSetup=true with isProduction=true
        // still shows the default slides.
        setup = isSetup; operations = isProduction && !isSetup;
        // Only the third and fourth step buttons get new accessible names, because those are the
        // only slides whose titles differ between the two sets.
        AutomationProperties.SetName(StepThree, operations ? "Slide 3: Sales and payments" : "Slide 3: Assembly and quality");
        AutomationProperties.SetName(StepFour, operations ? "Slide 4: Files and product setup" : "Slide 4: Sales, finance and setup");
        // Setup is checked before online, so a setup client that is online still shows the
        // company-setup title.
        AvailabilityTitle.Text = isSetup ? "Available now · Company setup" : isOnline ? "Connected workspace" : "Preview · Sample data";
        // The production branch is reached only when isSetup is false, so it needs no separate
        // setup check.
        AvailabilityText.Text = isSetup
            ? "Sign in to add companies, assembly sites, master data and BOM drafts. Purchasing, stock movements, assembly, quality, invoices and accounting transactions remain closed pending release checks."
            : isProduction
                ? "Your sidebar shows the modules enabled for your company. Complete stock locations and business settings before recording transactions."
                : isOnline
                    ? "Your account and the installed client determine which screens are available. Some preview screens use sample data."
                    : "This preview uses sample people and business records. It does not save company data to a server.";
        // Redraws the current index with the slide set that may just have changed.
        Render();
    }
    /// <summary>
    /// Resets to the first slide and scrolls to the top, so a replayed tour does not keep an
    /// earlier scroll position.
    /// </summary>
    public void Restart() { index = 0; Render(); TourScroll.ScrollToTop(); }
    private void OnThemeChanged(object? sender, EventArgs e) => RenderArtwork();
    private void RenderArtwork()
    {
        // Use text instead of artwork in Windows high contrast.
        WelcomeArt.Visibility = Theme.IsHighContrast ? Visibility.Collapsed : Visibility.Visible;
        ArtAlternative.Visibility = Theme.IsHighContrast ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Clamps at 0, so Back on the first slide has no effect. Render also disables the button in
    /// that case.
    /// </summary>
    private void OnBack(object sender, RoutedEventArgs e) { index = Math.Max(0, index - 1); Render(); }
    private void OnNext(object sender, RoutedEventArgs e)
    {
        // On the last slide Next finishes the tour instead of advancing. With four slides this
        // happens at index 3.
        if (index == Slides.Length - 1) { OnFinish(sender, e); }
        else { index++; Render(); }
    }
    private void OnStep(object sender, RoutedEventArgs e)
    {
        // Only a RadioButton whose Tag is a string is handled. The Tag holds the zero-based slide
        // index, for example "2" for the third slide.
        if (sender is RadioButton { Tag: string target })
        {
            // Parsing with the invariant culture keeps the result the same on every system locale.
            index = int.Parse(target, CultureInfo.InvariantCulture); Render();
        }
    }
    private void OnFinish(object sender, RoutedEventArgs e) => Finished?.Invoke(this, EventArgs.Empty);
    private void Render()
    {
        // Both sets hold four slides, so the counts taken from Slides.Length below also match
        // OperationsSlides.
        var slide = (operations ? OperationsSlides : Slides)[index];
        Chapter.Text = slide.Chapter;
        SlideTitle.Text = slide.Title;
        Description.Text = slide.Description;
        Features.ItemsSource = slide.Features;
        // Shows a one-based counter. At index 0 the text reads "1 of 4".
        SlideCount.Text = $"{index + 1} of {Slides.Length} · Explore your workspace";
        BackButton.IsEnabled = index > 0;
        // The underscore marks the access key in the button label. The accessible name set on the
        // next line leaves it out.
        NextButton.Content = index == Slides.Length - 1 ? "Go to _Home" : "_Next";
        AutomationProperties.SetName(NextButton, index == Slides.Length - 1 ? "Go to Home" : "Next slide");
        RadioButton[] steps = [StepOne, StepTwo, StepThree, StepFour];
        // Checks the step that matches the current index, so the step buttons stay in sync after
        // navigating with Back or Next.
        steps[index].IsChecked = true;
    }

    private sealed record Slide(string Chapter, string Title, string Description, Feature[] Features);
    private sealed record Feature(string Glyph, string Title, string Detail)
    {
        /// <summary>
        /// Returns the title, so a Feature rendered or read as plain text shows only its title.
        /// </summary>
        public override string ToString() => Title;
    }

    /// <summary>
    /// Default tour, used for setup, preview and connected non-production clients.
    /// </summary>
    private static readonly Slide[] Slides =
    [
        new("01 / THE BIG PICTURE", "From parts to\nfinished packs.",
            "Meet Dalvodor ERP, a shared workspace for the people who buy, assemble, check and deliver your batteries.", [
            new("\uE80F", "Your company", "Keep your company, assembly sites and product definitions together."),
            new("\uE8EC", "Your products", "Give every battery variant a clear identity and a material recipe."),
            new("\uE77B", "Your team", "Give each person access to the work they are responsible for.")]),
        new("02 / MATERIALS & INVENTORY", "A clear home for\nevery material.",
            "Start with consistent item names, units and tracking choices. They form the foundation for purchasing and stock records.", [
            new("\uE8F1", "Define materials", "Create items for cells, circuit boards, enclosures and finished packs."),
            new("\uE7BF", "Plan purchasing", "Connect suppliers, purchase orders and goods received when transactions open."),
            new("\uE7B8", "Follow stock", "Use lot or serial tracking where traceability matters.")]),
        new("03 / ASSEMBLY & QUALITY", "A consistent recipe.\nA traceable pack.",
            "A bill of materials (BOM) lists what goes into one battery pack. Save a draft now, then ask another authorized person to review it.", [
            new("\uE8EC", "Build a BOM", "Choose a battery, assembly site and quantities for one finished pack."),
            new("\uE70F", "Review together", "Keep revisions clear and submit complete material lists for review."),
            new("\uE9D9", "Prepare for quality", "Assembly also needs an approved route and test plan before production can open.")]),
        new("04 / SALES & FINANCE", "Bring the business\ntogether.",
            "Prepare the same product and company records for sales and finance. Begin with setup; open daily transactions after release approval.", [
            new("\uE8A5", "Serve customers", "Prepare for orders, dispatch and invoices using consistent product records."),
            new("\uE8EF", "Keep finance aligned", "The owner reviews taxes, opening balances and sample transactions."),
            new("\uE73E", "Take the first step", "Add your company and site, then create materials and BOM drafts.")])
    ];

    /// <summary>
    /// Tour used when Configure sets operations. Its step order matches the four step buttons.
    /// </summary>
    private static readonly Slide[] OperationsSlides =
    [
        new("01 / YOUR DAILY WORKSPACE", "Every day.\nBetter connected.",
            "Welcome to Dalvodor ERP. Bring purchasing, inventory, sales and company files into one shared desktop workspace.", [
            new("\uE80F", "Start on Home", "See your setup progress and the work that needs attention."),
            new("\uE7B8", "Know your stock", "Find products, locations and individual battery serials."),
            new("\uE77B", "Work together", "Your role gives you access to the actions you need.")]),
        new("02 / PURCHASING & INVENTORY", "From delivery\nto traceability.",
            "Connect purchase orders, received goods and supplier bills. Track every battery with a serial built from its brand and model.", [
            new("\uE7BF", "Receive goods", "Record the supplier, delivery reference, items and quantities."),
            new("\uE8F1", "Find any battery", "Search a serial, brand or model to see its location and history."),
            new("\uE825", "Set up locations", "Add your warehouse before recording the first stock movement.")]),
        new("03 / SALES & PAYMENTS", "A clear path\nfrom quote to payment.",
            "Keep quotations, invoices and payments connected. See what customers owe and what you owe suppliers, with the documents behind each amount.", [
            new("\uE8A5", "Create sales documents", "Choose the customer and items, then check quantities and prices."),
            new("\uE8C7", "Follow money owed", "Open an account to review its outstanding documents and statement."),
            new("\uE73E", "Confirm business settings", "The owner confirms posting accounts, taxes and opening balances.")]),
        new("04 / FILES & PRODUCT SETUP", "The details.\nAll in their place.",
            "Keep your company files in folders and define the material recipe for each battery. Learn a task at your own pace with the Hindi how-to videos in Help.", [
            new("\uE8B7", "Company files", "Upload, find and download documents in your shared folders."),
            new("\uE8EC", "Products & BOMs", "A bill of materials lists the components needed for one pack."),
            new("\uE897", "Help when you need it", "Replay this tour or open a how-to video from the Help button.")])
    ];
}
