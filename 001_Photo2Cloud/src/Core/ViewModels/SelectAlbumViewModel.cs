/*
 * Drives the screen that creates or edits a mapping between a device photo album and a cloud
 * folder, reading and writing the mapping held in Service.Album. Device albums load on a worker
 * thread the first time Albums is read, and the mapping's album is then selected on the UI thread.
 * Saving, rebuilding and deleting run in the background with IsBusy set. A rebuild first lists the
 * remote folder through the cloud service's events, then deletes the old mapping and saves a new
 * one. Save, delete and back navigation each clear Service.Album and close the screen.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using System.Threading;
using Photo2Cloud.Core.Interfaces;
using Cirrious.MvvmCross.Commands;
using Cirrious.MvvmCross.ExtensionMethods;
using Cirrious.MvvmCross.Interfaces.Commands;
using Cirrious.MvvmCross.ViewModels;
using Cirrious.MvvmCross.Interfaces.ServiceProvider;
using Photo2Cloud.BL;
using Photo2Cloud.DL;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.IO;
using Telerik.Windows.Controls;
using Cirrious.MvvmCross.Core;
using Photo2Cloud.Core.Models.Structures;

namespace Photo2Cloud.Core.ViewModels
{
	/// <summary>
	/// Implementing IMvxServiceConsumer for each service is what lets the GetService calls below
	/// resolve them.
	/// </summary>
	public class SelectAlbumViewModel : MvxViewModel, IMvxServiceConsumer<ICloudService>, IMvxServiceConsumer<IMediaAlbumService>, IMvxServiceConsumer<ITransferService>
	{
		#region Properties
		/// <summary>
		/// Each read resolves the service again through GetService; no instance is kept in a field.
		/// </summary>
		public ICloudService Service { get { return this.GetService<ICloudService>(); } }
		public IMediaAlbumService MediaService { get { return this.GetService<IMediaAlbumService>(); } }
		public ITransferService TransferService { get { return this.GetService<ITransferService>(); } }
		
		/// <summary>
		/// -1 means no album is chosen. The setter indexes Albums and copies that album's Name into
		/// the mapping, so it needs a valid index into a loaded list.
		/// </summary>
		private int _selectedIndex=-1;
		public int SelectedIndex
		{
			set { 
					_selectedIndex=value;
					Service.Album.AlbumName=Albums[_selectedIndex].Name;
					FirePropertyChanged(() => SelectedIndex);
				}
			get { return _selectedIndex;}
		}
		private List<MediaAlbum> _mediaAlbums=null;
		public List<MediaAlbum> Albums
		{
			get {
					// The first read returns null while the worker fetches; the later
					// PropertyChanged for Albums makes bindings read the filled list.
					if (_mediaAlbums==null)
					{
						ThreadPool.QueueUserWorkItem(a => 
						                             {
														var media=MediaService.GetDeviceAlbums;
														// The list is assigned and announced on the UI
														// thread, so the bound list and SelectedIndex change
														// there.
														InvokeOnMainThread(() => { 
														                          	_mediaAlbums=media;
																					FirePropertyChanged(() => Albums);
																					// Selects the first album for a mapping without a
																					// name, otherwise the album whose name matches; when
																					// none matches, SelectedIndex stays -1. Nothing is
																					// selected once the screen has closed.
																					if (Albums.Count>0 && Service.Album!=null)
																					{
																						if (Service.Album.AlbumName=="")
																						{
																							SelectedIndex=0;
																						}
																						else
																						{
																							bool found=false;
																							// The loop stops at the first match, so duplicate
																							// names select the earliest one; for albums "Camera
																							// Roll" and "Saved Pictures" and a stored name
																							// "Saved Pictures", SelectedIndex becomes 1.
																							for (int i=0;(i<Albums.Count)&&(found==false);i++)
																							{
																								if (Albums[i].Name==Service.Album.AlbumName)
																								{
																									found=true;
																									SelectedIndex=i;
																								}
																							}
																						}
																					}
									                                             });
													
						                             });
					}
					return _mediaAlbums;
				}
		
		}
		public string Destination {
					// Destination writes straight into the mapping; Loaded re-raises its change so
					// a folder name set while the screen was away is shown.
					set { Service.Album.FolderName=value;
						 FirePropertyChanged(() => Destination);
						}
					get { return Service.Album.FolderName;}
					}
					
		private string _waitMessage="";
		public string WaitMessage {
					set { _waitMessage=value;
						 FirePropertyChanged(() => WaitMessage);
						}
					get { return _waitMessage;}
					}
		/// <summary>
		/// WifiOnly, ExternalPowerOnly and DontSync keep no state here and pass through to the
		/// mapping.
		/// </summary>
		public bool WifiOnly { 
								get { return Service.Album.WifiOnly;} 
								set { Service.Album.WifiOnly=value; 
									 FirePropertyChanged(() => WifiOnly);
									}
							
							}
		public bool ExternalPowerOnly { 
								get { return Service.Album.ExternalPowerOnly;} 
								set { Service.Album.ExternalPowerOnly=value; 
									 FirePropertyChanged(() => ExternalPowerOnly);
									}							
							}
		public bool DontSync { 
								get { return Service.Album.DontSync;} 
								set { Service.Album.DontSync=value; 
									 FirePropertyChanged(() => DontSync);
									}							
							}
		
		public IMvxCommand RebuildMappingCommand
		{
			get { return new MvxRelayCommand(RebuildMapping); }
		}
		public void RebuildMapping()
		{
			// A rebuild is refused while the transfer service runs and for Flickr accounts; in
			// both cases nothing changes.
			if (TransferService.IsRunning)
			{
				MessageBox.Show("Cannot rebuild the mapping while the synchronization service is running! Please stop the service first.");
			}
			else
			{
				if (Service.Account.Type=="Flickr")
				{
					MessageBox.Show("For the moment it is not possible to rebuild the content for Flickr mappings!");
				}
				else
				{
					IsBusy = true;
					// The handlers are attached before ListFolderItems is called. Each handler
					// detaches both of them, so the first reply or error ends the wait.
					Service.ItemsReceived+=new ItemsReceivedHandler(Service_ItemsReceived);
					Service.ProviderError+=new ProviderErrorHandler(Service_ProviderError);
					WaitMessage="Waiting for folder content on the server";
					Service.ListFolderItems(Service.Album.FolderID,Service.Account);
				}
			}
			
		}
		/// <summary>
		/// On a provider error the busy state is cleared on the UI thread; the old mapping is left
		/// intact and the screen stays open.
		/// </summary>
		void Service_ProviderError(object sender, string errorMessage)
		{
			Service.ItemsReceived-=Service_ItemsReceived;
			Service.ProviderError-=Service_ProviderError;
			InvokeOnMainThread(() => {
			                         	IsBusy=false;
			                         	MessageBox.Show(errorMessage);
			                         });
		}
		/// <summary>
		/// The listed items are stored in Service.Items before Rebuild starts asynchronously.
		/// </summary>
		void Service_ItemsReceived(object sender, List<Item> items, string folderID, Account account,string folderName)
		{
			Service.ItemsReceived-=Service_ItemsReceived;
			Service.ProviderError-=Service_ProviderError;
			InvokeOnMainThread(() => { 
			                          Service.Items=items;
									  	WaitMessage="Deleting old mapping";
									  	MvxAsyncDispatcher.BeginAsync(Rebuild);
									  });
		}
		
		public IMvxCommand SaveAlbumCommand
		{
			get { return new MvxRelayCommand(SaveAlbum); }
		}
		public void SaveAlbum()
		{
			if (Service.Album.FolderName.CompareTo("")==0)
			{
				MessageBox.Show("Please select the destination folder!");
			}
			else
			{
				if (Service.Album.FolderName.CompareTo("")==0)
				{
					MessageBox.Show("Please select the destination folder!");
				}
				else
				{
					// An AccountID of 0 means the mapping has no account, and saving stops here.
					if (Service.Album.AccountID==0)
					{
					MessageBox.Show("This album is not associated with any account and cannot be saved!");
					}
					else
					{
						// Other mappings of the same account are checked by name, skipping this
						// one by ID, so re-saving an edited mapping does not clash with itself. If
						// mapping 5 and mapping 7 are both named "Camera Roll", saving mapping 5
						// is rejected.
						var albums=Photo2Cloud.DL.Photo2Cloud.GetAlbums(Service.Account.ID);
						bool is_in_list=false;
						foreach (Album album in albums)
						{
							if ((album.ID!=Service.Album.ID)&&
							    (album.AlbumName.CompareTo(Service.Album.AlbumName)==0))
							{
								is_in_list=true;
							}
						}
						if (is_in_list)
						{
							MessageBox.Show("The selected album is already syncronized!");	
						}
						else
						{
							IsBusy = true;
							MvxAsyncDispatcher.BeginAsync(Save);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Passed to TransferService.SaveAlbum by Save; Rebuild sets it to false before saving.
		/// </summary>
		private bool _overwriteExisting=false;
		public bool OverwriteExisting
		{
			set { 
					_overwriteExisting=value;
					FirePropertyChanged(() => OverwriteExisting);
				}
			get { return _overwriteExisting;}
		}
		
		public bool IsBrowserEnabled
		{
			// Flickr accounts never get the folder browser; for other accounts it is available
			// only for new mappings.
			get { if (Service.Account.Type=="Flickr")
				  {
				  	return false;
				  }
				else
				{	
					return Service.Album.IsNew;
				}}
		}
		#endregion
		#region Private functions
		/// <summary>
		/// The input is rewound to its start, so it must be seekable, and is copied in 32 KB chunks
		/// until Read returns 0.
		/// </summary>
		private void CopyStream(System.IO.Stream input, System.IO.IsolatedStorage.IsolatedStorageFileStream output)
		{
		    byte[] buffer = new byte[32768];
		    input.Seek(0, SeekOrigin.Begin);
		    while (true)
		    {
		        int read = input.Read(buffer, 0, buffer.Length);
		        if (read <= 0)
		            return;
		        output.Write(buffer, 0, read);
		    }
		}
		
		/// <summary>
		/// Runs off the UI thread. It chains into Save on the UI thread, so the delete finishes
		/// before the save starts.
		/// </summary>
		private void Rebuild()
		{
			//Delete old mapping
			TransferService.DeleteAlbum(Service.Album.ID);
			// Resetting the ID means the mapping no longer carries the deleted record's ID when
			// Save runs.
			Service.Album.ID=0;
			//Create new mapping
			InvokeOnMainThread(() => { 
									  WaitMessage="Saving the new mapping";
									OverwriteExisting=false;
									MvxAsyncDispatcher.BeginAsync(Save);	
									});
		}
		private void Save()
		{
			// The count of photos that will not be uploaded builds the message: 1 gives "1 photo
			// because it is already", and 3 gives "3 photos because they already".
			int not_sent=TransferService.SaveAlbum(OverwriteExisting);			
			InvokeOnMainThread(() => { 
									if (not_sent>0)
									{
										MessageBox.Show("The program will not upload "+not_sent+" photo"+(not_sent > 1 ? "s because they " : " because it is ") + "already in the cloud folder!","Info", MessageBoxButton.OK);	
									}
									// The mapping is cleared before closing; the visibility and
									// Title getters read Service.Album and must not run after
									// this.
									Service.Album=null;
									RequestClose(this);		
							});
		}
		public Visibility SaveCommandVisible
		{
			get {
			  if (Service.Album.IsNew)
				{
				  return Visibility.Visible;
				}
				else
				{
				  	return Visibility.Collapsed;
				}
				 }	
		}
		public Visibility DeleteCommandVisible
		{
			get { 
					if (Service.Album.IsNew)
					{
						return Visibility.Collapsed;
					}
					else
					{
						return Visibility.Visible;
					}
				}
		}
		#endregion
		#region IMvxViewModel implementation
		public bool IsNotBusy
		{
 			get { return !_isBusy; }
		}
		private bool _isBusy;
		public bool IsBusy
		{
			get { return _isBusy; }
			// IsNotBusy derives from _isBusy, so both changes are raised together to keep opposite
			// bindings in step.
			set {
				_isBusy = value;
				FirePropertyChanged(() => IsBusy);
				FirePropertyChanged(() => IsNotBusy);
			}
		}
		#endregion
		#region Commands
		public IMvxCommand GotoLogCommand
		{
			// The Type argument is ignored; the command always opens the log.
			get { return new MvxRelayCommand<Type>(type => RequestNavigate(typeof(LogViewModel))); }
		}
		public IMvxCommand DeleteAlbumCommand
		{
			get { return new MvxRelayCommand(DeleteAlbum); }
		}
		public void DeleteAlbum()
		{
			if (MessageBox.Show("Are you sure you want to delete this album?","Confirm",MessageBoxButton.OKCancel)==MessageBoxResult.OK)
			{	
				IsBusy = true;
				// The deletion runs on the thread pool; only clearing the mapping and closing
				// return to the UI thread.
				ThreadPool.QueueUserWorkItem(a => 
				                             {
													TransferService.DeleteAlbum(Service.Album.ID);
													InvokeOnMainThread(() => { 
													Service.Album=null;
													RequestClose(this);
																			});
													
												});
			}            
		}
		
		/// <summary>
		/// The overwrite option is offered only for new mappings, like the Save command.
		/// </summary>
		public Visibility OverwriteVisible
		{
			get { 
					if (Service.Album.IsNew)
					{
						return Visibility.Visible;
					}
					else
					{
						return Visibility.Collapsed;
					}
				}
		}
		public string Title
		{
			get { 
					if (Service.Album.IsNew)
					{
						return "new mapping";
					}
					else
					{
						return "edit mapping";
					}
				}
		}
		public IMvxCommand SelectDestinationCommand
		{
			get { return new MvxRelayCommand(SelectDestination); }
		}
		public void SelectDestination()
		{
			RequestNavigate(typeof(FolderBrowserViewModel));
		}
		
		public IMvxCommand LoadedCommand
		{
			get { return new MvxRelayCommand(Loaded); }
		}
		protected void Loaded()
		{
			FirePropertyChanged(() => Destination);
		}
		
		public IMvxCommand BackKeyPressCommand
		{
			get { return new MvxRelayCommand<CancelEventArgs>(BackKeyPress); }
		}
		private void BackKeyPress(CancelEventArgs e)
		{
			// Setting Cancel keeps the page open while a save, rebuild or delete is still running.
			if (_isBusy)
			{
				e.Cancel=true;
				MessageBox.Show("Please wait I am saving or rebuliding. If you have a lot of photos this might take a while.");
			}
			else
			{
				// Only a mapping that already has an ID is saved again, synchronously and without
				// overwrite; a new mapping with ID 0 is dropped on the way back.
				if ((Service.Album != null) && (Service.Album.ID>0))
				{
					int not_sent=TransferService.SaveAlbum(false);	
					if (not_sent>0)
					{
						InvokeOnMainThread(() => { 
									    	MessageBox.Show("The program will not upload "+not_sent+" photo"+(not_sent > 1 ? "s because they " : " because it is ") + "already in the cloud folder!","Info", MessageBoxButton.OK);	
										});
					}
				}
				Service.Album=null;	
				RequestClose(this);	
			}
		}
		#endregion
	}
}
