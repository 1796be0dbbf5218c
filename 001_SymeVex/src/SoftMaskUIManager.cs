/*
 * Loads a PNG soft mask for a layer and mirrors it in a preview image. SetUpSoftMaskImage ignores
 * any material that is not a PNG and stores the material info. It passes the path to
 * SoftMaskController, copies the mask image's sprite into the preview, then clears selection.
 */
using UnityEngine;
using UnityEngine.UI;

public class SoftMaskUIManager : MonoBehaviour
{
    #region Inspectorでセットする

	#region 選択されているか

	[Header("選択されているか")]
	[SerializeField]
	public bool isSelect;

	public SoftMaskController SoftMaskController
	{
		get => softMaskController;
		private set => softMaskController = value;
	}

	#endregion
	#region マスク用のコントローラー

	[SerializeField] SoftMaskController softMaskController;

	#endregion

	#region 親Object

	[SerializeField] Toggle previewToggle;
	[SerializeField] Image maskImage;
	[SerializeField] Image previewImage;

	#endregion

	#region ソフトマスクのマテリアル情報を保持しておく

	[SerializeField] public MaterialInformation maskMatInfo;

    #endregion

    #endregion

    public void ToggleIsSelect(bool b)
	{
		if (b)
		{
			isSelect = true;
		}
		else
		{
			isSelect = false;
		}
	}

	public void SetUpSoftMaskImage(MaterialInformation matInfo)
    {
		if (matInfo.FileType != FileType.Png)
		{
			return;
		}

		maskMatInfo = matInfo;

		#region ソフトマスク用コントローラーにマテリアルの情報をセットする

		softMaskController.SetMaskIMageFromPng(matInfo.FilePath);

		#endregion

		#region プレビュー用のイメージにテキスチャを入れる

		// Reads maskImage.sprite right after SetMaskIMageFromPng, so the preview gets whatever
		// sprite maskImage holds at that moment.
		previewImage.sprite = maskImage.sprite;

		#endregion

		#region カラー・マテリアル情報をセットする際に選択状態にしてしまっている。それによってカラーを設定しようとしてうまくいかず、白い画面になるので回避する処理を書く

		isSelect = false;
		previewToggle.SetIsOnWithoutCallback(false);

		#endregion
	}
}
