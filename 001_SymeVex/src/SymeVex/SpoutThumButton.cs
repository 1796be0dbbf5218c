/*
 * Thumbnail button that sends one Spout content item to layers. Init stores the content data and
 * browser, and for Spout content sets the label and subscribes the click handler. On click, the
 * content goes to the browser's target layer if one is set. Otherwise it goes to each dropdown
 * layer marked for preview selection.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UniRx;
using TMPro;
using SymeVex.Content;
using SymeVex.Layer;

namespace SymeVex
{
    public class SpoutThumButton : MonoBehaviour
    {

        [SerializeField]
        private Button button;

        public Button Button{get=>button;}

        [SerializeField]
        private RectTransform rectTrans;

        [SerializeField]
        private TMP_Text text;
        
        private PolymorphicContentData contentData;

        private SpoutBrowser spoutBrowser;
        

        public void Init(PolymorphicContentData cd , SpoutBrowser sb ){
            this.contentData=cd;
            this.spoutBrowser=sb;

            string name="";

            // Non-Spout content returns here, so the label is left as is and clicks do nothing.
            if(contentData.contentType!= ContentType.Spout)
                return;
            
            this.text.text=name;

            SetupEvent();
        }


        private void SetupEvent(){
            this.button.OnClickAsObservable()
            .Subscribe(_=> {
                if(spoutBrowser.TargetLayer!=null){
                    Layer.Layer lb=spoutBrowser.TargetLayer as Layer.Layer;
                    lb.RenderContent(contentData);
                }
                else{
                    foreach(Layer.Layer l in spoutBrowser.DropdownLayers){
                        if(l==null) continue;
                        if(l.isPreviewSelect.Value){
                            l.RenderContent(contentData);;
                            // Clearing the mark means a selected layer takes only one item per
                            // selection.
                            l.isPreviewSelect.Value=false;
                        }
                    }
                }

            }).AddTo(this);

        }

        

    }
}
