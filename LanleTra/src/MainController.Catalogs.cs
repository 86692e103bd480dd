/*
 * Loads catalogs per content type through a shared cache and fills a panel with recently added
 * items. GetCatalog reuses cached catalogs, loads missing ones through the current catalog
 * session, and starts category completion in the background without awaiting it. A result is
 * dropped when the session has been replaced or the controller closed, and LoadRecent also stops
 * when its stamp or token is outdated.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Net.Http;using System.Reflection;using System.Runtime.InteropServices;using System.Text;using System.Threading;using System.Threading.Tasks;using System.Timers;using System.Windows;using System.Windows.Controls;using System.Windows.Documents;using System.Windows.Forms.Integration;using System.Windows.Input;using Forms=System.Windows.Forms;
namespace LanleTra{public partial class MainController{
async void RefreshLive(){await Browse("live",false,null);}async void LoadRecent(Panel body,string type,int stamp,CancellationToken token){if(!Current(stamp)||token.IsCancellationRequested)return;body.Children.Clear();body.Children.Add(Ui.Text(L.T("Son eklenenler yükleniyor…"),15,Ui.Cyan));try{var c=await GetCatalog(type,token);if(!Current(stamp)||token.IsCancellationRequested)return;var recent=c.Recent(30);body.Children.Clear();if(recent.Count==0){body.Children.Add(Ui.Text(L.T("Henüz içerik bulunamadı."),15,Ui.Cyan));return;}
if(recent.All(x=>x.Added==0))body.Children.Add(Ui.Text(L.T("Sunucu tarih bilgisi göndermedi; sunucu sırası gösteriliyor."),13,Ui.Cyan));
// Shows at most three rows: at 500 px width, 500/122 gives 4 columns and 12 items, while before
// layout the width is 0, giving one column and 3 items.
var list=IsList;Panel items=list?(Panel)new StackPanel():new WrapPanel{ItemWidth=122};int displayed=-1;Action render=()=>{if(!Current(stamp)||token.IsCancellationRequested)return;int columns=list?1:Math.Max(1,(int)(items.ActualWidth/122));int count=Math.Min(recent.Count,columns*3);if(displayed==count)return;displayed=count;items.Children.Clear();foreach(var item in recent.Take(count))items.Children.Add(MediaButton(item,list,92,128,false));};
// Retry reuses the same stamp and token, so it does nothing once the request is outdated.
items.SizeChanged+=(s,e)=>{if(e.WidthChanged)render();};body.Children.Add(items);render();}catch(OperationCanceledException){}catch{if(!Current(stamp)||token.IsCancellationRequested)return;body.Children.Clear();body.Children.Add(Ui.Text(L.T("Son eklenenler yüklenemedi."),15,Ui.Cyan));body.Children.Add(Ui.Button(L.T("Tekrar dene"),()=>LoadRecent(body,type,stamp,token)));}}
async Task<Catalog> GetCatalog(string type,CancellationToken token,Action<List<Category>> onCategories=null){
// If the session was swapped or the controller closed during the load, the load counts as
// cancelled and is not cached.
token.ThrowIfCancellationRequested();var session=catalogs;Catalog catalog;if(!cache.TryGetValue(type,out catalog)){catalog=await session.Load(type,token);token.ThrowIfCancellationRequested();if(!ReferenceEquals(session,catalogs)||closed)throw new OperationCanceledException();cache[type]=catalog;}
// Callers get the current categories at once, and merged ones may follow through the same
// callback.
if(onCategories!=null)onCategories(catalog.Categories);
if(session.Contains(type))UpdateCatalogCategories(session,type,catalog,token,onCategories);
return catalog;
}
/// <summary>
/// Lets GetCatalog return without waiting for category names.
/// </summary>
async void UpdateCatalogCategories(CatalogSession session,string type,Catalog value,CancellationToken token,Action<List<Category>> changed){await CompleteCategories(session,type,value,token,changed);}
async Task CompleteCategories(CatalogSession session,string type,Catalog value,CancellationToken token,Action<List<Category>> changed){
// A failure marks categories unavailable only while this session is still current.
try{var merged=await session.CategoryNames(type,token);if(token.IsCancellationRequested||closed||!ReferenceEquals(session,catalogs))return;value.Categories=Api.MergeCategories(merged,value.Categories);value.CategoriesUnavailable=false;if(changed!=null)changed(value.Categories);}
catch(OperationCanceledException){}catch{if(ReferenceEquals(session,catalogs))value.CategoriesUnavailable=true;}
}
}}
