// Stand-in for Naxam.Mapbox.Forms' MapView: nothing is drawn; it keeps the sources, layers, images and camera it is given, and runs its commands as a map would on style load, tap and camera move.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using GeoJSON.Net;
using Naxam.Mapbox;
using Naxam.Mapbox.Layers;
using Naxam.Mapbox.Sources;
using Xamarin.Forms;

namespace Naxam.Controls.Forms
{
    public class MapView : View, IMapFunctions
    {
        public static readonly BindableProperty MapFunctionsProperty = BindableProperty.Create(
            nameof(MapFunctions), typeof(IMapFunctions), typeof(MapView), null, BindingMode.OneWayToSource);

        public static readonly BindableProperty MapStyleProperty = BindableProperty.Create(
            nameof(MapStyle), typeof(MapStyle), typeof(MapView), propertyChanged: LoadStyle);

        public static readonly BindableProperty CenterProperty = BindableProperty.Create(
            nameof(Center), typeof(LatLng), typeof(MapView), default(LatLng));

        public static readonly BindableProperty DidFinishLoadingStyleCommandProperty = BindableProperty.Create(
            nameof(DidFinishLoadingStyleCommand), typeof(ICommand), typeof(MapView), propertyChanged: LoadStyle);

        public static readonly BindableProperty DidTapOnMapCommandProperty = BindableProperty.Create(
            nameof(DidTapOnMapCommand), typeof(ICommand), typeof(MapView));

        public static readonly BindableProperty RegionDidChangeCommandProperty = BindableProperty.Create(
            nameof(RegionDidChangeCommand), typeof(ICommand), typeof(MapView));

        private bool isStyleLoading;

        public MapView()
        {
            MapFunctions = this;
        }

        public IMapFunctions MapFunctions
        {
            get => (IMapFunctions)GetValue(MapFunctionsProperty);
            set => SetValue(MapFunctionsProperty, value);
        }

        public MapStyle MapStyle
        {
            get => (MapStyle)GetValue(MapStyleProperty);
            set => SetValue(MapStyleProperty, value);
        }

        public LatLng Center
        {
            get => (LatLng)GetValue(CenterProperty);
            set => SetValue(CenterProperty, value);
        }

        public ICommand DidFinishLoadingStyleCommand
        {
            get => (ICommand)GetValue(DidFinishLoadingStyleCommandProperty);
            set => SetValue(DidFinishLoadingStyleCommandProperty, value);
        }

        public ICommand DidTapOnMapCommand
        {
            get => (ICommand)GetValue(DidTapOnMapCommandProperty);
            set => SetValue(DidTapOnMapCommandProperty, value);
        }

        public ICommand RegionDidChangeCommand
        {
            get => (ICommand)GetValue(RegionDidChangeCommandProperty);
            set => SetValue(RegionDidChangeCommandProperty, value);
        }

        public List<Source> Sources { get; } = new List<Source>();

        /// <summary>
        /// In drawing order, the bottom layer first.
        /// </summary>
        public List<Layer> Layers { get; } = new List<Layer>();

        public List<IconImageSource> StyleImages { get; } = new List<IconImageSource>();

        public ICameraUpdate LastCameraUpdate { get; private set; }

        /// <summary>
        /// A finger tap on the map at the given place.
        /// </summary>
        public void Tap(LatLng latLng, Point screenPoint)
        {
            DidTapOnMapCommand?.Execute((latLng, screenPoint));
        }

        /// <summary>
        /// The camera comes to rest on a new centre (a user's pan, or an animation); the map then
        /// reports the region change.
        /// </summary>
        public void MoveCamera(LatLng center)
        {
            if (center == Center)
            {
                return;
            }

            Center = center;
            RegionDidChangeCommand?.Execute(center);
        }

        /// <summary>
        /// The style loads once, after the map has its style and the command to tell; the camera
        /// then rests on its first centre.
        /// </summary>
        private static void LoadStyle(BindableObject bindable, object oldValue, object newValue)
        {
            var map = (MapView)bindable;
            if (map.isStyleLoading || map.MapStyle == null || map.DidFinishLoadingStyleCommand == null)
            {
                return;
            }

            map.isStyleLoading = true;
            Device.BeginInvokeOnMainThread(() =>
            {
                map.DidFinishLoadingStyleCommand.Execute(map.MapStyle);
                map.RegionDidChangeCommand?.Execute(map.Center);
            });
        }

        public bool AddSource(params Source[] sources)
        {
            if (sources.Any(x => Sources.Exists(s => s.Id == x.Id)))
            {
                return false;
            }

            Sources.AddRange(sources);
            return true;
        }

        public void RemoveSource(params string[] sourceIds)
        {
            Sources.RemoveAll(x => sourceIds.Contains(x.Id));
        }

        public bool UpdateSource(string sourceId, IGeoJSONObject geoJsonObject)
        {
            if (!(Sources.Find(x => x.Id == sourceId) is GeoJsonSource source))
            {
                return false;
            }

            source.Data = geoJsonObject;
            return true;
        }

        public bool AddLayer(params Layer[] layers)
        {
            if (layers.Any(x => Layers.Exists(l => l.Id == x.Id)))
            {
                return false;
            }

            Layers.AddRange(layers);
            return true;
        }

        /// <summary>
        /// The style's own layers (such as "water") are not kept, so a layer placed below one of
        /// them goes to the bottom.
        /// </summary>
        public bool AddLayerBelow(Layer layer, string layerId)
        {
            if (Layers.Exists(x => x.Id == layer.Id))
            {
                return false;
            }

            Layers.Insert(Math.Max(Layers.FindIndex(x => x.Id == layerId), 0), layer);
            return true;
        }

        public bool AddLayerAbove(Layer layer, string layerId)
        {
            if (Layers.Exists(x => x.Id == layer.Id))
            {
                return false;
            }

            Layers.Insert(Layers.FindIndex(x => x.Id == layerId) + 1, layer);
            return true;
        }

        public bool UpdateLayer(Layer layer)
        {
            var index = Layers.FindIndex(x => x.Id == layer.Id);
            if (index < 0)
            {
                return false;
            }

            Layers[index] = layer;
            return true;
        }

        public void RemoveLayer(params string[] layerIds)
        {
            Layers.RemoveAll(x => layerIds.Contains(x.Id));
        }

        public StyleLayer[] GetLayers()
        {
            return Layers.OfType<StyleLayer>().ToArray();
        }

        public void AddStyleImage(IconImageSource iconImageSource)
        {
            StyleImages.RemoveAll(x => x.Id == iconImageSource.Id);
            StyleImages.Add(iconImageSource);
        }

        /// <summary>
        /// The camera is fitted to the bounds at once; it rests on their middle.
        /// </summary>
        public void AnimateCamera(ICameraUpdate cameraUpdate, int durationInMillisecond = 300)
        {
            LastCameraUpdate = cameraUpdate;
            if (cameraUpdate is CameraBounds cameraBounds)
            {
                var bounds = cameraBounds.Bounds;
                MoveCamera(new LatLng((bounds.SouthWest.Lat + bounds.NorthEast.Lat) / 2,
                    (bounds.SouthWest.Long + bounds.NorthEast.Long) / 2));
            }
        }
    }
}
