/*
 * On Awake, lays out a numPoints.x by numPoints.y field of gridPoint copies, pointSpacing apart on
 * the XZ plane, as children of this object, then hides the template.
 */
using UnityEngine;

public class FloorGrid : MonoBehaviour
{
    public GameObject gridPoint;
    public Vector2Int numPoints;
    [Tooltip("In meters. 1 = 1m")]
    public float pointSpacing;

    private void Awake()
    {
        CreateGrid();
        // Runs after CreateGrid so the children move with the parent; for example, 10 points at
        // 0.5 spacing shift it by -2.5.
        CenterGrid();
    }

    private void CreateGrid()
    {
        for (int y = 0; y < numPoints.y; y++)
        {
            for (int x = 0; x < numPoints.x; x++)
            {
                GameObject newObj = Instantiate(gridPoint, new Vector3(pointSpacing * x, 0f, pointSpacing * y), Quaternion.Euler(90f, 0f, 0f));
                newObj.transform.parent = transform;
            }
        }

        gridPoint.SetActive(false);
    }

    private void CenterGrid()
    {
        transform.position = new Vector3(-(numPoints.x * pointSpacing) / 2, 0f, -(numPoints.y * pointSpacing) / 2);
    }
}
