/*
 * Builds the media cards for catalog pages, runs the in-window player, and draws the settings page
 * and the featured-movies strip. MediaButton adds each live card's programme label to visibleEpg,
 * and a card click either plays the item or opens its detail. Play tears down any earlier player,
 * pauses the featured strip and EPG, remembers the focused element, and lays a PlayerView over the
 * Shell grid while the page is hidden. StopPlayer undoes those steps, and ChangeChannel steps
 * circularly through the channelQueue that Play built from the filtered live items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace LanleTra
{
    public partial class MainController
    {
        /// <summary>
        /// Pairs a live media item with the label that shows its programme, so the label can be
        /// found again after its card is built.
        /// </summary>
        sealed class ChannelProgramme { public Media Media; public TextBlock Label; }
        /// <summary>
        /// Builds one clickable card for m. When list is true it builds a row with a fixed 68x58
        /// image; otherwise width and height size the poster. When playDirect is true a click
        /// starts playback instead of opening the detail view. Only live items get a programme
        /// label and a favourite context menu.
        /// </summary>
        Button MediaButton(Media m, bool list, double width, double height, bool playDirect=false)
        {
            StackPanel art = new StackPanel();
            var live = m.Kind == "live";
            // Channel logos are shown whole (Uniform), while posters are cropped to fill their box
            // (UniformToFill).
            Image pic = new Image { Width = list ? 68 : width, Height = list ? 58 : height, Stretch = live ? Stretch.Uniform : Stretch.UniformToFill };
            // A placeholder for the item's kind is set before Artwork.Attach receives the image,
            // so the image has a source from the start.
            pic.Source = Ui.Placeholder(m.Kind);
            Artwork.Attach(pic, m);
            // Favourite state is read from the current store snapshot.
            string name = (store.Value.Favorites.Contains(FavoriteKey(m))?"★ ":"") + m.Name;
            TextBlock epg = null;
            if (live)
            {
                epg = new TextBlock { Name="ChannelEpg", Text=L.T("EPG yükleniyor…"), Foreground=Ui.Cyan, FontSize=list?14:12, TextWrapping=TextWrapping.Wrap, TextTrimming=TextTrimming.CharacterEllipsis, MaxHeight=list?58:72, Margin=new Thickness(0,6,0,0) };
                // Each live card adds its own label to visibleEpg, paired with the media it
                // belongs to.
                visibleEpg.Add(new ChannelProgramme { Media=m, Label=epg });
            }
            // List cards use a horizontal layout and fill the card; grid
            // cards keep the compact poster layout.
            UIElement content;
            if (list)
            {
                var split = new DockPanel { LastChildFill=true };
                // Children are added in DockPanel order: the image docks left, the arrow docks
                // right, and the info panel is added last so LastChildFill gives it the remaining
                // width.
                pic.Margin = new Thickness(0,0,16,0); DockPanel.SetDock(pic, Dock.Left); split.Children.Add(pic);
                var arrow = Ui.Text("›", 25, Ui.Cyan); arrow.Margin=new Thickness(12,0,4,0); arrow.VerticalAlignment=VerticalAlignment.Center; DockPanel.SetDock(arrow, Dock.Right); split.Children.Add(arrow);
                var info = new StackPanel { VerticalAlignment=VerticalAlignment.Center };
                info.Children.Add(new TextBlock { Text=name, TextWrapping=TextWrapping.NoWrap, TextTrimming=TextTrimming.CharacterEllipsis, FontSize=18 });
                if (epg != null) info.Children.Add(epg);
                split.Children.Add(info);
                content = split;
            }
            else
            {
                art.Children.Add(pic);
                art.Children.Add(new TextBlock { Text=name, Width=width, Height=48, TextWrapping=TextWrapping.Wrap, TextTrimming=TextTrimming.CharacterEllipsis, Margin=new Thickness(0,8,0,0), FontSize=14 });
                content = art;
            }
            // On grid cards the programme label goes under the title after the poster layout is
            // built. It gets the card width so it wraps like the title.
            if (!list&&epg!=null) { epg.Width=width; art.Children.Add(epg); }
            var b = new Button { Content=content, Padding=new Thickness(9), Margin=new Thickness(5), ToolTip=m.Name, HorizontalContentAlignment=list?HorizontalAlignment.Stretch:HorizontalAlignment.Center, VerticalContentAlignment=VerticalAlignment.Top };
            // Expose the media name explicitly so screen readers do not depend
            // on inheriting a TextBlock's name from within content.
            AutomationProperties.SetName(b, m.Name);
            // playDirect is captured when the card is built, so the same card always takes the
            // same action.
            b.Click += (s,e) => { if (playDirect) Play(m); else ShowDetail(m); };
            // The menu header is worked out each time the menu opens, so it shows the current
            // favourite state rather than the state when the card was built. After a toggle,
            // RenderCards rebuilds the cards so the star prefix on the name matches.
            if (live) { var menu=new ContextMenu(); MenuItem favorite=new MenuItem(); menu.Opened+=(s,e)=> favorite.Header=L.T(store.Value.Favorites.Contains(FavoriteKey(m))?"Favorilerden çıkar":"Favorilere ekle"); favorite.Click+=async (s,e)=>{ await ToggleFavorite(m); RenderCards(); }; menu.Items.Add(favorite); b.ContextMenu=menu; }
            return b;
        }
        void Play(Media media, Episode episode = null)
        {
            try
            {
                // An episode plays as a series item of its own, under the series it belongs to.
                if (episode != null) media = new Media { Id = episode.Id, Name = episode.Title, Kind = "series", Extension = episode.Extension, ParentId = media.Id, ParentName = media.Name };
                // Any earlier player is removed first, so only one PlayerView covers the shell at
                // a time.
                StopPlayer();
                if (featured!=null) featured.Suspend(true);
                PauseEpg();
                // Saved so StopPlayer can give keyboard focus back to where the user was.
                beforePlayer = Keyboard.FocusedElement;
                // If the channel is not among the filtered live items, the queue holds only this
                // channel. Count is then 1, and the channelQueue.Count>1 argument below turns
                // channel switching off.
                if (media.Kind=="live") { channelQueue=filtered.Where(x=>x.Kind=="live").ToList(); channelIndex=channelQueue.FindIndex(x=>x.Key==media.Key); if(channelIndex<0){channelQueue=new List<Media>{media};channelIndex=0;} }
                currentPlaybackMedia = media;
                // Live items have no resume point, so they are recorded with zero position and
                // length.
                if (media.Kind=="live") SaveWatch(media,0,0);
                Grid rootPanel = (Grid)window.FindName("Shell");
                // The fullscreen callback removes the margin when f is true and restores the inset
                // otherwise. The progress callback saves against currentPlaybackMedia, so after
                // ChangeChannel the progress goes to the channel now shown, and nothing is saved
                // once StopPlayer clears that field.
                activePlayer = new PlayerView(window, media.Name, api.Stream(media,store.Value.Format), store,
                                              StopPlayer, f => { if(activePlayer!=null) activePlayer.Margin=f?new Thickness(0):new Thickness(44,116,44,56); }, media.Kind=="live"?(Action<int>)ChangeChannel:null, channelQueue.Count>1, media.ResumePosition,
                                              (p,l)=>{ if(currentPlaybackMedia!=null) SaveWatch(currentPlaybackMedia,p,l); });
                activePlayer.Margin=new Thickness(44,116,44,56);
                // Spanning all three rows at z-index 10 puts the player above the page content.
                Grid.SetRowSpan(activePlayer,3); Panel.SetZIndex(activePlayer,10);
                page.Visibility=Visibility.Hidden;rootPanel.Children.Add(activePlayer);
            } catch(Exception e) { StopPlayer();Ui.Error(window,Ui.ErrorMessage(e)); }
        }
        /// <summary>
        /// step is signed. For example, with 5 channels at index 0 and step -1, (0 - 1 + 5) % 5
        /// gives 4, which wraps to the last channel.
        /// </summary>
        void ChangeChannel(int step)
        {
            if(activePlayer==null||channelQueue.Count<2) return;
            int next=(channelIndex+step+channelQueue.Count)%channelQueue.Count; var media=channelQueue[next];
            // The index and current media change only after api.Stream succeeds, so a failed
            // switch leaves the channel that was playing in place.
            try{ var stream=api.Stream(media,store.Value.Format); currentPlaybackMedia=media; channelIndex=next; SaveWatch(media,0,0); activePlayer.SwitchStream(media.Name,stream); }catch(Exception e){Ui.Error(window,Ui.ErrorMessage(e));}
        }
        void StopPlayer()
        {
            if (activePlayer==null) return;
            // activePlayer is cleared before Dispose, so a nested StopPlayer call, such as the
            // close callback handed to PlayerView, stops at the null check instead of disposing
            // the view twice.
            var view=activePlayer; activePlayer=null; view.Dispose(); currentPlaybackMedia=null; channelQueue.Clear(); channelIndex=-1;
            Grid rootPanel = (Grid)window.FindName("Shell");
            rootPanel.Children.Remove(view);
            page.Visibility=Visibility.Visible;
            if(featured!=null) featured.Suspend(false);
            // Focusing an element that may no longer be usable can throw; that failure is ignored.
            if (beforePlayer!=null) { try{ Keyboard.Focus(beforePlayer); } catch {} }
            beforePlayer=null;
        }
        /// <summary>
        /// The draft parameters carry values that were edited but not saved when the page is
        /// rebuilt. When they are null, the stored values are used.
        /// </summary>
        void Settings(string draftFormat=null,int? draftVolume=null,bool? draftFastLive=null)
        {
            // The header language selector is hidden because this page has its own. Navigate
            // clears the page and stops the player, the featured strip and the EPG.
            headerLanguage.Visibility=Visibility.Collapsed; Navigate();
            StackPanel controls=new StackPanel();
            controls.Children.Add(Ui.Text(L.T("AYARLAR"),28,Ui.Gold));
            // Changing the language re-renders this page; preserve in-progress edits.
            ComboBox format=new ComboBox { ItemsSource=new[]{"ts","m3u8"}, SelectedItem=draftFormat??store.Value.Format };
            Slider volume=new Slider { Minimum=0,Maximum=100,Value=draftVolume??store.Value.Volume,Margin=new Thickness(0,8,0,20) };
            CheckBox fastLive=new CheckBox { Name="FastLiveCheck", Content=L.T("Kanalları hızlı aç"), IsChecked=draftFastLive??store.Value.FastLive, Foreground=Brushes.White, FontSize=17, Margin=new Thickness(0,12,0,4) };
            controls.Children.Add(Ui.Text(L.T("Dil"),17));
            // Changing the language rebuilds this page with the current control values passed as
            // drafts.
            controls.Children.Add(LanguageSelector(()=>Settings((string)format.SelectedItem,(int)volume.Value,fastLive.IsChecked==true)));
            controls.Children.Add(Ui.Text(L.T("Canlı yayın formatı"),17)); controls.Children.Add(format);
            controls.Children.Add(fastLive);
            controls.Children.Add(Ui.Text(L.T("Yayın sık takılıyorsa bu seçeneği kapatıp Kaydet'e basın."),14));
            controls.Children.Add(Ui.Text(L.T("Ses seviyesi"),17));controls.Children.Add(volume);
            controls.Children.Add(Ui.Text(L.T("Cihaz kimliği: ")+store.Value.Mac,15,Ui.Cyan));
            controls.Children.Add(Ui.Text(L.T("F11: pencereyi büyüt • Oynatıcıda F: tam ekran\nBoşluk: duraklat • Ok tuşları: 10 saniye sar • Esc: geri"),15));
            // Edits reach the store only here; leaving the page any other way discards them. The
            // volume cast truncates the slider value, so 42.7 is saved as 42.
            controls.Children.Add(Ui.Button(L.T("Kaydet"),()=>{store.Value.Format=(string)format.SelectedItem;store.Value.Volume=(int)volume.Value;store.Value.FastLive=fastLive.IsChecked==true;store.Save();ShowHome();}));
            Border card=Ui.Card(controls); card.Width=620;card.HorizontalAlignment=HorizontalAlignment.Center;card.VerticalAlignment=VerticalAlignment.Center;
            page.Children.Add(new ScrollViewer { Content=card,VerticalScrollBarVisibility=ScrollBarVisibility.Auto }); Footer();
        }
        /// <summary>
        /// The backdrop layer sits in the Shell grid rather than inside featured, so it has to be
        /// removed separately before featured is disposed.
        /// </summary>
        void StopFeatured()
        {
            if(featured!=null){ if(featured.BackdropLayer!=null)((Grid)window.FindName("Shell")).Children.Remove(featured.BackdropLayer);featured.Dispose();featured=null; }
        }
        /// <summary>
        /// The strip is inserted at index 1, so content must already hold at least one child;
        /// otherwise Insert throws ArgumentOutOfRangeException.
        /// </summary>
        void AddFeaturedMovies(Panel content,int stamp)
        {
            featured=new FeaturedMovies((m,t)=> api.Detail(m,t), m=>Play(m), async m=>await ShowDetail(m), m=>OpenContact(m.Trailer), true); content.Children.Insert(1,featured);
            // The backdrop spans all shell rows at z-index -1, behind the page content.
            if (featured.BackdropLayer!=null) { var root=(Grid)window.FindName("Shell");Grid.SetRowSpan(featured.BackdropLayer,3);Panel.SetZIndex(featured.BackdropLayer,-1);root.Children.Add(featured.BackdropLayer); }
            // While not connected, the strip shows a message instead of loading. The load is given
            // the page stamp and the current navigation token, which Navigate cancels.
            if(!connected)featured.Empty(L.T("Film vitrinini görmek için yayın hesabınızla giriş yapın."));else LoadFeaturedAsync(featured,stamp,navigation.Token);
        }
    }
}
